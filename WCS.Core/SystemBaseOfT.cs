/*
 * Runs Do once for each object in every Update, either in parallel or in order. Create builds
 * Objects once, when the system is constructed. Every call is timed into the shared WorkTimes list
 * and wrapped with a per-thread channel, start and end logs, and a world Publish.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace WCS.Core
{
    //系统按照每个对象为处理基本单位
    /// <summary>
    /// 系统
    /// </summary>
    /// <typeparam name="T">处理对象</typeparam>
    public abstract class SystemBase<T> : SystemBase
    {

        /// <summary>
        /// 对象
        /// </summary>
        public List<T> Objects { get; set; }

        /// <summary>
        /// 是否并行处理
        /// </summary>
        protected abstract bool ParallelDo { get; }

        /// <summary>
        /// 构建需要操作的对象
        /// </summary>
        public SystemBase() => Objects = Create();

        /// <summary>
        /// 创建处理对象列表
        /// </summary>
        /// <returns></returns>
        public abstract List<T> Create();

        /// <summary>
        /// 每个循环的操作
        /// </summary>
        public override void Update(List<WorkTimes> list)
        {

            if (ParallelDo)
            {
                // Up to 256 objects run at once, so Do must cope with concurrent calls, and
                // timings are added with AddSafe from several threads.
                Parallel.ForEach(Objects, new ParallelOptions { MaxDegreeOfParallelism = 256 }, obj =>
                {
                   var sw =  new Stopwatch();
                    sw.Start();
                    InvokeDo(obj);
                    sw.Stop();
                    list.AddSafe(new WorkTimes() { Key = obj?.ToString()??"", Total = sw.ElapsedMilliseconds });

                });
            }
            else
            {
                foreach (var obj in Objects)
                {
                    var sw = new Stopwatch();
                    sw.Start();
                    InvokeDo(obj);
                    sw.Stop();
                    list.AddSafe(new WorkTimes() { Key = obj?.ToString() ?? "", Total = sw.ElapsedMilliseconds });
                }
            }

        }

        void InvokeDo(T obj)
        {
            Channel channel = new Channel()
            {
                World = this.World.Description,
                Stage = nameof(ChannelStage.DoLogics),
                System = this.Description,
                Item = obj!.ToString()
            };
            try
            {
                // The channel is set on the current thread before Do, so code inside Do that reads
                // ThreadChannels sees this object's channel.
                ThreadChannels.SetChannel(channel);
                World.OnInternalLog(channel, "开始");
                Do(obj);
            }
            catch (Exception ee)
            {
                // Errors go to the world instead of being rethrown, so one failing object does not
                // stop the rest of the cycle.
                World.OnError(channel, ee);
            }
            finally
            {
                World.OnInternalLog(channel, "结束");
                // Publish runs after every object, failed ones included.
                this.World.Publish();
            }
        }

        public override List<object?> GetObjects()
        {
            return Objects.OfType<object?>().ToList();
        }

        /// <summary>
        /// 系统是否保存日志到文件
        /// </summary>
        protected abstract bool SaveLogsToFile { get; }


        /// <summary>
        /// 执行一次循环
        /// </summary>
        public abstract void Do(T obj);
    }
}

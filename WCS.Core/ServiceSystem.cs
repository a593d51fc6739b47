/*
 * Lets other threads hand work to a system that runs it during its Update cycle. Invoke queues a
 * closure. Update dequeues and runs every queued closure on the thread that calls it and times
 * each one into the WorkTimes list. Around Do, InvokeDo sets the thread's channel, logs start and
 * end, and publishes the world. The two-argument form blocks the caller until the result is ready;
 * the one-argument form returns at once.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace WCS.Core
{
    /// <summary>
    /// 服务型系统
    /// </summary>
    /// <typeparam name="T">输入</typeparam>
    /// <typeparam name="TR">输出</typeparam>
    public abstract class ServiceSystem<T,TR>:SystemBase
    {

        System.Collections.Concurrent.ConcurrentQueue<Action<List<WorkTimes>>> Actions = new ConcurrentQueue<Action<List<WorkTimes>>>();

        /// <summary>
        /// 调用系统服务Api接口
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public TR Invoke(T obj)
        {
            // The queued closure captures r, error and fin, and that is how the result gets from
            // the Update thread back to this waiting caller.
            TR r = default(TR);
            Exception error = null;
            bool fin = false;
            Actions.Enqueue((list) =>
            {
                var sw  = new Stopwatch();
                sw.Start();
                try
                {
                    r = InvokeDo(obj);
                }
                catch (Exception ex)
                {
                    error = ex;
                    // Rethrowing also ends the Update loop that ran this closure, and any later
                    // closures stay queued until the next Update.
                    throw;
                }
                finally
                {
                    sw.Stop();
                    list.AddSafe(new WorkTimes() { Key = obj?.ToString() ?? "", Total = sw.ElapsedMilliseconds });
                    // Set in finally so the waiter is released even when Do throws; the exception
                    // is then thrown to the caller as well.
                    fin = true;
                }
            });
            // Waits with no timeout, so Invoke must not be called from the thread that runs this
            // system's Update; the closure would never be dequeued.
            SpinWait.SpinUntil(() => fin);
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return r;
        }

        protected abstract TR Do(T obj);
        public override List<object> GetObjects()
        {
            return new List<object>();
        }

        public override void Update(List<WorkTimes> list)
        {
            // Keeps dequeuing until the queue is empty, so closures queued during the drain run in
            // the same Update.
            while (Actions.TryDequeue(out var act))
            {
                act(list);
            }
        }

        TR InvokeDo(T obj)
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
                ThreadChannels.SetChannel(channel);
                World.OnInternalLog(channel, "开始");
                return Do(obj);
            }
            finally
            {
                World.OnInternalLog(channel, "结束");
                // Publish runs after every call, even when Do throws.
                this.World.Publish();
            }

        }
    }

    /// <summary>
    /// 服务型系统
    /// </summary>
    /// <typeparam name="T">输入</typeparam>
    public abstract class ServiceSystem<T> : SystemBase
    {

        System.Collections.Concurrent.ConcurrentQueue<Action<List<WorkTimes>>> Actions = new ConcurrentQueue<Action<List<WorkTimes>>>();
        /// <summary>
        /// 调用系统服务Api接口
        /// 异步处理
        /// </summary>
        /// <param name="obj"></param>
        public void Invoke(T obj)
        {
            // Fire-and-forget: the caller gets no result. An exception from Do leaves through
            // Update instead; its time is still recorded and later closures stay queued.
            Actions.Enqueue((list) =>
            {
                var sw  = new Stopwatch();
                sw.Start();
                try
                {
                    InvokeDo(obj);
                }
                finally
                {
                    sw.Stop();
                    list.AddSafe(new WorkTimes() { Key = obj?.ToString() ?? "", Total = sw.ElapsedMilliseconds });
                }

            });
        }

        protected abstract void Do(T obj);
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
                ThreadChannels.SetChannel(channel);
                World.OnInternalLog(channel, "开始");
                Do(obj);
            }
            finally
            {
                World.OnInternalLog(channel, "结束");
                this.World.Publish();
            }

        }

        public override List<object> GetObjects()
        {
            return new List<object>();
        }

        public override void Update(List<WorkTimes> list)
        {
            while (Actions.TryDequeue(out var act))
            {
                act(list);
            }
        }
    }
}

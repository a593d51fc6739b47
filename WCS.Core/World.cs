/*
 * Runs each World subclass as a timed loop over ordered groups of systems. The world list is built
 * once by reflection, and each world's constructor collects the SystemBase types whose
 * BelongToAttribute names its exact type. StartAll calls Init on every world, which turns
 * OrderAttribute chains into levels and creates the systems grouped by level, then starts a
 * background loop for each world that has systems. Each cycle refreshes PLC data blocks in
 * parallel, runs the groups one after another with a group's systems in parallel, and records
 * timings as a WorkTimes tree.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WCS.Core;

[Description("默认世界")]
public abstract class World : DescriptionClass
{
    /// <summary>
    /// Set to true only at the end of StartAll, after every world has started and the
    /// duplicate-device check has run.
    /// </summary>
    public static bool IsStart = false; //当期是否已执行Start方法
    private static List<World> _Worlds;
    private Dictionary<Type, int> TypeOrder = new();
    /// <summary>
    /// Keys are group positions 0, 1, 2… in ascending level order, not the levels themselves.
    /// </summary>
    private Dictionary<int, List<SystemBase>> SystemGroups = new();
    internal static List<World> Worlds
    {
        get
        {
            // Built on first access, so each World subclass is instantiated once, and its
            // constructor runs GetSystemTypes at that time.
            if (_Worlds == null)
            {
                _Worlds = new List<World>();
                var worlds = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(v => v.GetTypes())
                    .SelectMany(v => v)
                    .Where(v => typeof(World).IsAssignableFrom(v) && v != typeof(World))
                    .Select(v => Activator.CreateInstance(v))
                    .OfType<World>();

                _Worlds.AddRange(worlds.ToArray());

            }
            return _Worlds;
        }
    }
    public static T GetWorldInstance<T>() where T : World
    {
        // Matches the exact type only; First throws when no world of that type exists.
        return Worlds.Where(v => v.GetType() == typeof(T)).First() as T;
    }
    public static T GetSystemInstance<T>() where T : SystemBase
    {
        T sys;
        try
        {
            // Any failure here, including no match, is rethrown with a message naming
            // BelongToAttribute, because a system without that attribute never enters a subclass
            // world's SystemTypes.
            sys = Worlds.SelectMany(v => v.Systems).Where(v => v.GetType() == typeof(T)).First() as T;
        }
        catch (Exception)
        {
            throw new Exception($"系统：{typeof(T).Name}未设置BelongToAttribute");
        }

        return sys;

    }
    protected internal abstract void OnError(Channel channel, Exception exception);
    protected internal abstract void OnInternalLog(Channel channel, string msg);
    protected abstract void OnLog(Channel channel, object logObj);

    protected abstract IEnumerable<string> GetChannelMsg(Channel channel);

    public World()
    {
        // SystemTypes is fixed here; Init orders exactly these types, and StartAll skips Start
        // when the array is empty.
        SystemTypes = GetSystemTypes();
    }
    /// <summary>
    /// Requests 1 ms timer resolution so that Thread.Sleep in Loop wakes closer to the requested
    /// time; StartAll and StopAll pair the begin and end calls with the same value.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    public static extern uint MM_BeginPeriod(uint uMilliseconds);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    public static extern uint MM_EndPeriod(uint uMilliseconds);
    protected abstract int Interval { get; }
    protected Type[] SystemTypes;
    protected virtual Type[] GetSystemTypes()
    {
        return AppDomain.CurrentDomain.GetAssemblies()
                    .Select(v => v.GetTypes())
                    .SelectMany(v => v)
                    .Where(v => !v.IsAbstract)
                    .Where(v => typeof(SystemBase).IsAssignableFrom(v))
                    .Where(v => v.GetCustomAttribute<BelongToAttribute>() is BelongToAttribute b ? b.WorldType == GetType() : GetType() == typeof(World))
                    .ToArray();
    }

    public static void StartAll()
    {
        MM_BeginPeriod(1);
        // Every world is initialised before any world starts, so the duplicate scan below sees the
        // system groups of all worlds.
        Worlds.ForEach(w => w.Init()); //初始化并排序
        foreach (var world in Worlds)
        {
            if (world.SystemTypes.Length == 0)  //如果没有任何系统则不启动
            {
                continue;
            }
            world.Start();
        }
        // Groups the EntityEx<Device> objects from every system by device Code; a code listed by
        // more than one system entry is printed as a dark-yellow warning, and startup goes on.
        var duplicates = Worlds.SelectMany(v => v.SystemGroups.Values)
            .SelectMany(v => v)
            .SelectMany(v => v.GetObjects().OfType<EntityEx<Device>>().Select(d => new { Sys = v, Obj = d }))
            .GroupBy(v => v.Obj.Entity.Code)
            .Select(v => new { Code = v.Key, Systems = v.Select(d => d.Sys.GetType().Name).ToArray(), Worlds = v.Select(d => d.Sys.World.GetType().Name).Distinct().ToArray() })
            .Where(v => v.Systems.Length > 1)
            .ToArray();

        if (duplicates.Length != 0)
        {
            var errMsg = duplicates.Select(v => $"设备{v.Code}同时存在于{v.Systems.Length}个系统:({string.Join(',', v.Systems)}),{v.Worlds.Length}个世界:({string.Join(',', v.Worlds)})中")
                .ToArray();

            var errMsgStr = string.Join('\n', errMsg);
            Console.ForegroundColor = ConsoleColor.DarkYellow;
            Console.WriteLine(errMsgStr);
            Console.ResetColor();
        }

        IsStart = true;
    }
    public static void StopAll()
    {
        MM_EndPeriod(1);
        foreach (var world in Worlds)
            world.Stop();
    }

    public virtual void Init()
    {
        //排定Systems的WorkOrder
        foreach (var item in SystemTypes)
        {
            var attr = item.GetCustomAttribute<DescriptionAttribute>();
            // Records the current system in the log channel, so an exception thrown from
            // SetOrder shows which type was being ordered.
            ThreadChannels.SetChannel(new Channel { World = Description, Stage = "Init", System = attr?.Description ?? item.Name, Item = "排序" });
            // SetOrder fills TypeOrder recursively, so a type reached through another
            // type's OrderAttribute gets its level before its own turn in this loop.
            SetOrder(item, 0);
        }
        //按Order分组排序
        var groups = TypeOrder.GroupBy(v => v.Value).OrderBy(v => v.Key).ToArray();

        //遍历分组,实例化Sys并填入SystemGroups中
        for (int i = 0; i < groups.Length; i++)
        {
            var group = groups[i];
            List<SystemBase> l = new List<SystemBase>();
            //get the same order's sys
            var systems = group.Select(v =>
            {
                var attr = v.Key.GetCustomAttribute<DescriptionAttribute>();
                // The channel names the system being built, so an exception from its constructor
                // can be traced to it.
                ThreadChannels.SetChannel(new Channel { World = Description, Stage = "Init", System = attr?.Description ?? v.Key.Name, Item = "构造" });
                return Activator.CreateInstance(v.Key);
            }
            ).OfType<SystemBase>().ToArray();
            l.AddRange(systems);

            // Add throws if Init runs twice on the same world, because keys from 0 upward already
            // exist.
            SystemGroups.Add(i, l);
        }
    }
    private int SetOrder(Type type, int level)
    {

        // The target of an OrderAttribute must also be one of this world's system types.
        if (!SystemTypes.Contains(type))
            throw new Exception($"OrderAttribute设置错误,与目标不属于同一世界。类型：{type}。");

        // level counts recursion depth: a chain deeper than 10, or a cycle such as A after B and B
        // after A, ends here with an exception.
        if (level > 10)
        {
            throw new Exception($"OrderAttribute设置错误,导致死循环。类型：{type}。");
        }
        var order = type.GetCustomAttribute<OrderAttribute>();
        if (order != null)
        {
            level++;
            int targetOrder = SetOrder(order.SystemType, level);
            // Example: C is Before A, and A has no attribute, so A gets 0 and C gets 0 + (-1) =
            // -1; D After C gets -1 + 1 = 0 and shares A's group.
            TypeOrder[type] = targetOrder + (int)order.Order;
        }
        else
        {
            TypeOrder[type] = 0;
        }
        return TypeOrder[type];
    }
    public void Start()
    {
        Stoped = false;
        // Runs on the thread pool; Stoped is checked once per cycle, so Stop takes effect only
        // after the current cycle, including its sleep, is over.
        Task.Run(Loop);
    }
    public bool Stoped;
    private void Loop()
    {
        Stopwatch stopwatch = new Stopwatch();

        while (!Stoped)
        {
            WorkTimes wt = new WorkTimes();
            wt.Key = $"{Description} 周期:{Interval}";
            stopwatch.Restart();
            //业务开始运行
            BeforeUpdate();

            Update(wt.Items);

            AfterUpdate();
            //业务执行完成

            stopwatch.Stop();
            var ts = (int)stopwatch.ElapsedMilliseconds;
            // Example: Interval 300 and 120 ms of work give a 180 ms sleep; work of 300 ms or more
            // skips the sleep, and the next cycle starts at once.
            var r = Interval - ts;
            if (r > 0)
            {
                Thread.Sleep(r);
            }

            // Total holds work time without the sleep, so FrameInfo can compare it with Interval.
            wt.Total = ts;
            FrameInfo(wt);
        }
    }

    public void Stop()
    {
        Stoped = true;
    }

    private void Update(List<WorkTimes> list)
    {
        WorkTimes wt = new WorkTimes();
        wt.Key = "读取PLC数据";

        Stopwatch sw = new Stopwatch();
        sw.Start();
        LoadPlcData(wt.Items);
        sw.Stop();
        wt.Total = sw.ElapsedMilliseconds;
        list.AddSafe(wt);

        wt = new WorkTimes();
        wt.Key = "系统业务";
        sw.Restart();
        DoLogics(wt.Items);
        sw.Stop();

        wt.Total = sw.ElapsedMilliseconds;
        list.AddSafe(wt);
    }

    private void LoadPlcData(List<WorkTimes> list)
    {
        // Blocks refresh concurrently; a failing block is only reported through Publish, so the
        // other blocks and the cycle go on.
        Parallel.ForEach(this.GetDataBlocks(),
            (db) =>
            {
                // Unlike the Init channels, World uses the type name here rather than Description.
                var channel = new Channel { World = GetType().Name, Stage = nameof(LoadPlcData), System = "", Item = $"{db.Entity.PLCInfo.IP}_{db.Entity.No}" };
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                try
                {

                    db.RefreshData();

                }
                catch (Exception ex)
                {
                    this.Ex().Publish(channel, ex.GetBaseException().Message);
                }
                stopwatch.Stop();

                list.AddSafe(new WorkTimes
                {
                    Key = $"{db.Entity.PLCInfo.IP}/{db.Entity.No}",
                    Total = stopwatch.ElapsedMilliseconds,
                });
            });

    }

    private void DoLogics(List<WorkTimes> list)
    {
        // Each group starts only after every system of the previous group has finished, which is
        // what enforces the OrderAttribute levels; systems within one group run concurrently.
        foreach (var kv in SystemGroups)
        {
            var wl = new WorkTimes();
            wl.Key = $"组{kv.Key}";

            Stopwatch sw = new Stopwatch();
            sw.Restart();

            Parallel.ForEach(kv.Value, (sys) =>
            {
                var wt = new WorkTimes();
                wt.Key = sys.Description;
                Stopwatch sw = new Stopwatch();
                sw.Start();
                try
                {
                    sys.Update(wt.Items);
                }
                catch (Exception ex)
                {
                    // The exception is printed in red and swallowed, so one failing system does
                    // not stop its group or the cycle.
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(ex.GetBaseException().Message);
                    Console.ResetColor();
                }
                sw.Stop();
                wt.Total = sw.ElapsedMilliseconds;
                // wl.Items is shared by all the parallel bodies of this group.
                wl.Items.AddSafe(wt);

            });

            sw.Stop();
            wl.Total = sw.ElapsedMilliseconds;
            list.AddSafe(wl);
        }

    }

    protected virtual void BeforeUpdate() { }
    protected virtual void AfterUpdate() { }

    public T GetSystem<T>() where T : SystemBase
    {
        // Matches the exact type and throws instead of returning null.
        var sys = Systems.Where(v => v.GetType() == typeof(T)).FirstOrDefault() as T;
        if (sys == null)
            throw new Exception($"世界{GetType().Name}中不存在系统{typeof(T).Name}");
        return sys;
    }
    /// <summary>
    /// Flattens the groups into a new array on every access.
    /// </summary>
    public SystemBase[] Systems => SystemGroups.SelectMany(v => v.Value).ToArray();

    protected virtual void FrameInfo(WorkTimes wt)
    {
        // Red marks a cycle whose work took longer than Interval.
        if (wt.Total > Interval)
        {
            Console.ForegroundColor = ConsoleColor.Red;
        }
        Console.WriteLine(wt.GetInfo());
        Console.ResetColor();
    }

    /// <summary>
    /// 记录当前通道日志
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="log"></param>
    public void Log<T>(T log) where T : ILog
    {
        // The channel is the one last set on the calling thread, so a log is filed under whatever
        // step that thread is running.
        var channel = ThreadChannels.GetChannel();
        OnLog(channel, log);
    }
    /// <summary>
    /// 发布当前通道中的所有日志
    /// </summary>
    internal void Publish()
    {
        var channel = ThreadChannels.GetChannel();
        var msgList = GetChannelMsg(channel);
        // All messages recorded for the channel are sent as one newline-joined string.
        var msg = string.Join("\n", msgList);
        this.Ex().Publish(channel, msg);
    }

}
/// <summary>
/// 调试信息发布通道
/// 日志Log是记录到通道中的，以备调试器读取
/// </summary>

public class WorldEx : EntityEx<World>
{
    FreeRedis.RedisClient Redis = new(Configs.DebugRedisUrl);
    public WorldEx(World ent) : base(ent)
    {
        // A Login message carries a comma-separated list of channel patterns; it replaces the list
        // and restarts the 20-second window that Publish checks.
        Redis.Subscribe("Login", (string channel, object msg) =>
        {
            lock (ChannelList)
            {
                ChannelList.Clear();
                ChannelList.AddSafe(msg.ToString().Split(','));
            }
            SubTime = DateTime.Now;
            Console.WriteLine($"调试工具正在使用中,已订阅:{msg}");

        });
    }
    List<string> ChannelList = new();
    DateTime SubTime = DateTime.Now;
    public void Publish(Channel channel, string msg)
    {
        // Nothing is sent once 20 seconds have passed since the last Login message.
        if ((DateTime.Now - SubTime).TotalSeconds > 20)
            return;
        bool ispub = false;
        lock (ChannelList)
        {
            ispub = ChannelList.Any(v =>
                {
                    // '*' becomes '.*' and the pattern must match the whole channel string, so
                    // "A*" gives "^A.*$"; any other regex characters in a pattern keep their regex
                    // meaning.
                    var match = System.Text.RegularExpressions.Regex.Match(channel.ToString(), "^" + v.Replace("*", ".*") + "$");
                    return match.Success;
                });
        }
        if (ispub)
            Redis.Publish(channel.ToString(), msg);
    }
}
/// <summary>
/// One node of a timing tree: a cycle holds the PLC-read and system-work nodes, and these hold the
/// per-block, per-group and per-system nodes.
/// </summary>
public class WorkTimes
{
    public string Key { get; set; } = "";
    public List<WorkTimes> Items { get; set; } = new();
    public long Total { get; set; }
    public override string ToString()
    {
        return $"{Key},明细:{Items.Count},耗时:{Total}";
    }
    public string GetInfo()
    {
        string str = "[" + ToString() + "]";
        if (Items.Count > 0)
            str += " > " + Items.OrderBy(v => v.Total).LastOrDefault()?.GetInfo();
        return str;
    }
}

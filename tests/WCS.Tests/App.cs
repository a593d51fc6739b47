using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text;
using WCS.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WCS.Tests;

// The application's part, written once for the tests: settings, the PLC accessor creator, the
// proxy base, the protocols, the world and its systems. App starts them once for the process.

public interface IStation
{
    short TaskNo { get; set; }
    /// <summary>The task numbers of the stations after this one, to the end of the block.</summary>
    List<short> Rest { get; }
}

public enum Mode : short { Auto = 1, Manual = 2 }

[Flags]
public enum Caps : ushort { Scan = 1, Weigh = 2 }

public struct Pair
{
    public short A { get; set; }
    public short B { get; set; }
}

public interface IData
{
    bool B0 { get; set; }
    bool B1 { get; set; }
    byte Small { get; set; }
    short Number { get; set; }
    Mode Mode { get; set; }
    Caps Caps { get; set; }
    int Big { get; set; }
    [MaxLength(3)] short[] Arr { get; set; }
    [StringLength(6)] string Barcode { get; set; }
    Pair Pair { get; }
    float Weight { get; set; }
}

/// <summary>
/// Given its connection string up front: the world creates each PLC on its own thread, which must
/// not wait for App's static constructor, still running then.
/// </summary>
public class RedisPlcCreater(string redis) : IPLCAccessorCreater
{
    public IPLCAccessor Create(PLCInfo data) => new VitrualRedisPLC(data, redis);
}

public class TestProxy : ProtocolProxyBase
{
    public static readonly ConcurrentDictionary<string, int> Changes = new();

    public TestProxy(Device dev, ProtocolInfo info, Type protocolType, World world) : base(dev, info, protocolType, world) { }

    protected override void DataChanged() => Changes.AddOrUpdate(Device.Code, 1, (_, n) => n + 1);
}

public record TestLog(string Text) : ILog
{
    public override string ToString() => Text;
}

[Description("测试世界")]
public class TestWorld : World
{
    public int Frames;
    public readonly ConcurrentQueue<(string Channel, string Message)> Errors = new();
    readonly ConcurrentDictionary<string, List<string>> logs = new();

    protected override int Interval => 50;
    protected override void BeforeUpdate() => Interlocked.Increment(ref Frames);
    protected override void OnError(Channel channel, Exception exception) => Errors.Enqueue((channel.ToString(), exception.Message));
    protected override void OnInternalLog(Channel channel, string msg) { }
    protected override void OnLog(Channel channel, object logObj) => logs.GetOrAdd(channel.ToString(), _ => new()).AddSafe(logObj.ToString());

    protected override IEnumerable<string> GetChannelMsg(Channel channel) =>
        logs.TryRemove(channel.ToString(), out var list) ? list : Array.Empty<string>();
}

/// <summary>Runs a function in the world's frame, where protocol proxies are read and written.</summary>
[BelongTo(typeof(TestWorld))]
public class RunSystem : ServiceSystem<Func<object>, object>
{
    protected override object Do(Func<object> obj) => obj();
}

[BelongTo(typeof(TestWorld))]
[Description("队列系统")]
public class QueueSystem : ServiceSystem<string>
{
    public readonly ConcurrentQueue<(string Text, int Thread)> Done = new();

    protected override void Do(string obj)
    {
        World.Log(new TestLog("日志" + obj));
        Done.Enqueue((obj, Environment.CurrentManagedThreadId));
    }
}

/// <summary>Counts each station's runs; a device flagged Broken throws.</summary>
[BelongTo(typeof(TestWorld))]
public class StationSystem : DeviceSystem<Device<IStation>>
{
    public readonly ConcurrentDictionary<string, int> Runs = new();
    protected override bool ParallelDo => false;
    protected override bool SaveLogsToFile => false;
    public override bool Select(Device dev) => dev.Code.StartsWith("T");

    public override void Do(Device<IStation> obj)
    {
        Runs.AddOrUpdate(obj.Entity.Code, 1, (_, n) => n + 1);
        if (obj.Entity.HasFlag("Broken"))
            throw new Exception("设备故障" + obj.Entity.Code);
    }
}

[BelongTo(typeof(TestWorld))]
public class DataSystem : DeviceSystem<Device<IData>>
{
    public readonly ConcurrentDictionary<string, int> Runs = new();
    protected override bool ParallelDo => true;
    protected override bool SaveLogsToFile => false;
    public override bool Select(Device dev) => true;
    public override void Do(Device<IData> obj) => Runs.AddOrUpdate(obj.Entity.Code, 1, (_, n) => n + 1);
}

[BelongTo(typeof(TestWorld))]
public class FirstSystem : ServiceSystem<int> { protected override void Do(int obj) { } }

[BelongTo(typeof(TestWorld))]
[Order(OrderType.After, typeof(FirstSystem))]
public class LateSystem : ServiceSystem<int> { protected override void Do(int obj) { } }

[BelongTo(typeof(TestWorld))]
[Order(OrderType.Before, typeof(LateSystem))]
public class EarlySystem : ServiceSystem<int> { protected override void Do(int obj) { } }

/// <summary>A world whose systems a test sets, to check the ordering errors of Init.</summary>
public class OrderWorld : TestWorld
{
    public static Type[] Types = Array.Empty<Type>();
    protected override Type[] GetSystemTypes() => Types;
}

[Order(OrderType.After, typeof(RunSystem))]
public class CrossWorldSystem : ServiceSystem<int> { protected override void Do(int obj) { } }

[Order(OrderType.After, typeof(LoopB))]
public class LoopA : ServiceSystem<int> { protected override void Do(int obj) { } }

[Order(OrderType.After, typeof(LoopA))]
public class LoopB : ServiceSystem<int> { protected override void Do(int obj) { } }

public static class Settings
{
    public static readonly string Redis = Environment.GetEnvironmentVariable("WCS_REDIS") ?? "127.0.0.1:6379";
    public static readonly string Pg = Environment.GetEnvironmentVariable("WCS_PG") ?? "Host=127.0.0.1;Port=5432;Username=wcs;Password=wcs;Database=wcs";
}

public static class App
{
    // The virtual PLC uses IP only to name its Redis keys.
    public static readonly PLCInfo Siemens = new() { IP = "test-s7", Type = PLCType.Siemens };
    public static readonly PLCInfo Mitsubishi = new() { IP = "test-mc", Type = PLCType.Mitsubishi };
    public static readonly DBInfo DataDb = new() { PLCInfo = Siemens, No = 1 };
    public static readonly DBInfo StationDb = new() { PLCInfo = Siemens, No = 2 };
    public static readonly DBInfo MitsubishiDb = new() { PLCInfo = Mitsubishi, No = 1 };

    public static TestWorld World { get; }

    /// <summary>A block of the world with no proxies: its refresh fails every frame.</summary>
    public static DataBlock DeadDb { get; }

    static App()
    {
        using (var redis = new FreeRedis.RedisClient(Settings.Redis))
            foreach (var key in redis.Keys("test-*"))
                redis.Del(key);

        Configs.StringEncoding = Encoding.ASCII;
        Configs.DebugRedisUrl = Settings.Redis;
        Configs.PLCAccessorCreater = new RedisPlcCreater(Settings.Redis);
        Configs.ProtocolProxyBaseType = typeof(TestProxy);

        for (int i = 1; i <= 3; i++)
            new Device("T" + i).AddProtocol<IStation>(new ProtocolInfo { DBInfo = StationDb, Position = i * 2 });
        Device.Find("T2").AddFlag("Broken");
        new Device("D1").AddProtocol<IData>(new ProtocolInfo { DBInfo = DataDb, Position = 0 });
        new Device("D2").AddProtocol<IData>(new ProtocolInfo { DBInfo = MitsubishiDb, Position = 0 });
        new Device("D3").AddProtocol<IData>(new ProtocolInfo { DBInfo = DataDb, Position = 40 });

        WCS.Core.World.StartAll();
        World = WCS.Core.World.GetWorldInstance<TestWorld>();
        DeadDb = new DBInfo { PLCInfo = Siemens, No = 9 }.Ex(World);
        NextFrame();
    }

    public static T System<T>() where T : SystemBase => World.GetSystem<T>();

    /// <summary>Runs f in the world's next frame and returns its result.</summary>
    public static T Run<T>(Func<T> f) => (T)System<RunSystem>().Invoke(() => f());

    /// <summary>Returns once a whole frame, PLC refresh included, has run after the call.</summary>
    public static void NextFrame()
    {
        Run(() => 0);
        Run(() => 0);
    }

    public static IPLCAccessor Plc(PLCInfo info) => info.Ex().Accessor;
}

// An application's part, as short as it can be: it configures the three libraries from the
// database, starts the world, puts a task on a station and lets the conveyor move it on.
// Usage: dotnet run --project examples/WcsDemo -- [task number] [station code]
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text;
using DBHelper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WCS.Core;
using WCS.Entity;

// This switch must be set before the first context below opens a connection, so that Npgsql uses
// its legacy DateTime-to-timestamp mapping for the whole process.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
// This one Redis address serves both the debug channel and the virtual PLC accessors. It defaults
// to a local server when WCS_REDIS is unset.
var redis = Environment.GetEnvironmentVariable("WCS_REDIS") ?? "127.0.0.1:6379";
// EnsureCreated builds the schema only when the database has none, so a rerun keeps the rows
// seeded by the previous run.
using (var ctx = new DemoDb())
    ctx.Database.EnsureCreated();
// DB.Do resolves db.Default through this setting and throws if it was never set, so it has to come
// before the seeding call below.
DB.SetDefaultDbContextType<DemoDb>();

// A line of three stations S1 → S2 → S3, where the database holds no device yet.
DB.Do(db =>
{
    // db.Default is typed as a plain context, so it is cast back to reach DemoDb's sets.
    var ctx = (DemoDb)db.Default;
    // Seeding runs only on an empty device table. Without this check every run would add S1 to S3
    // again and duplicate their codes.
    if (ctx.WCS_DEVICE.Any())
        return;
    // The virtual PLC uses IP only to name its Redis keys.
    var plc = new WCS_PLC { CODE = "PLC1", NAME = "输送线", IP = "VPLC1", TYPE = WCS.Entity.PLCType.西门子, UPDATEUSER = "demo" };
    // All three stations share one block. PROTOCOL stores IStation's assembly-qualified name,
    // which GetProtocolType turns back into the type when the model is built.
    var block = new WCS_DATABLOCK { CODE = "DB100", NAME = "站台", PLC = plc, NO = 100, LENGTH = 100, DATALENGTH = 4, PROTOCOL = typeof(IStation).AssemblyQualifiedName, UPDATEUSER = "demo" };
    WCS_DEVICE prev = null;
    for (int i = 1; i <= 3; i++)
    {
        var dev = new WCS_DEVICE { CODE = "S" + i, NAME = "站台" + i, UPDATEUSER = "demo" };
        // Each station gets a four-byte slot in the block: S1 at 0, S2 at 4, S3 at 8.
        ctx.Add(new WCS_DEVICEPROTOCOL { DEVICE = dev, DB = block, POSITION = (short)((i - 1) * 4), UPDATEUSER = "demo" });
        // Routes link each station to the one before it (S1 → S2, then S2 → S3); the first pass
        // has no predecessor.
        if (prev != null)
            ctx.Add(new WCS_ROUTE { DEVICE = prev, NEXT = dev, UPDATEUSER = "demo" });
        prev = dev;
    }
    // A single SaveChanges inserts the PLC, block, devices, protocol rows and routes. EF reaches
    // each of them through the navigation properties.
    ctx.SaveChanges();
});

// The WCS.Core model, built from the configuration.
var (protocols, routes) = DB<DemoDb>.Do(ctx => (
    ctx.WCS_DEVICEPROTOCOL.Include(v => v.DEVICE).Include(v => v.DB).ThenInclude(v => v.PLC).ToList(),
    ctx.WCS_ROUTE.Include(v => v.DEVICE).Include(v => v.NEXT).ToList()));
// Grouping by code builds exactly one Device per code even when a device has several protocol
// rows, since the Device constructor throws on a repeated code.
foreach (var device in protocols.GroupBy(v => v.DEVICE.CODE))
{
    var dev = new Device(device.Key);
    foreach (var p in device)
    {
        // A PLCInfo is built from each protocol row's block, with ToCore translating the entity's
        // PLC type into the Core enum.
        var plc = new PLCInfo { IP = p.DB.PLC.IP, Port = p.DB.PLC.PORT, Rack = p.DB.PLC.RACK, Slot = p.DB.PLC.SLOT, Type = ToCore(p.DB.PLC.TYPE) };
        // The block number is narrowed to ushort and the station's byte offset is carried over as
        // the protocol's position.
        dev.AddProtocol(p.DB.GetProtocolType(), new ProtocolInfo { DBInfo = new DBInfo { PLCInfo = plc, No = (ushort)p.DB.NO }, Position = p.POSITION });
    }
}
// Routes are added only after every device exists, because Device.Find throws for a code it
// doesn't know.
foreach (var route in routes)
    Device.Find(route.DEVICE.CODE).AddTarget(route.NEXT.CODE);
// The start is the device that no route leads into and the end is the one with no targets; for S1
// → S2 → S3 these are S1 and S3.
var first = Device.All.First(v => !v.Sources.Any());
var last = Device.All.First(v => !v.Targets.Any());
// GetPath returns the shortest path, and its Points leave out the start device, so first is
// prepended before printing.
var path = DevicePath.GetPath(first.Code, last.Code);
Console.WriteLine("路径: " + string.Join(" → ", path.Points.Prepend(first)));

// These settings are in place before the accessor writes below and before World.StartAll.
Configs.StringEncoding = Encoding.UTF8;
Configs.DebugRedisUrl = redis;
Configs.PLCAccessorCreater = new RedisPlcCreater(redis);
// Proxies for protocol interfaces use DemoProxy as their base, so each data change on a station
// prints its code.
Configs.ProtocolProxyBaseType = typeof(DemoProxy);

// The virtual PLC starts with empty stations.
foreach (var info in Device.All.Select(v => v.Protocols.Values.First()))
    info.DBInfo.PLCInfo.Ex().Accessor.WriteBytes(info.DBInfo.No, (ushort)info.Position, new byte[2]);

// The task number comes from the first argument and defaults to 1; a non-numeric argument makes
// short.Parse throw.
var task = args.Length > 0 ? short.Parse(args[0]) : (short)1;
// The station comes from the second argument and defaults to the line's first station.
var station = args.Length > 1 ? args[1] : first.Code;
World.StartAll();
bool put;
// An unknown station fails the call; the world has already printed its error.
try { put = World.GetSystemInstance<PutTaskSystem>().Invoke((task, station)); }
catch (Exception) { put = false; }
// put is false both when the station was busy and when the call threw.
Console.WriteLine(put ? $"任务{task}已下发到{station}" : $"任务{task}未下发到{station}");
// At DemoWorld's 200 ms interval, two seconds give the world about ten frames to move the task
// before the stations are read.
Thread.Sleep(2000);
// Each station's first two bytes hold its TaskNo. A Siemens block is big-endian, so task 1 prints
// as 00-01.
foreach (var dev in Device.All.OrderBy(v => v.Code))
{
    var info = dev.Protocols.Values.First();
    var bytes = info.DBInfo.PLCInfo.Ex().Accessor.ReadBytes(info.DBInfo.No, (ushort)info.Position, 2);
    Console.WriteLine($"{dev.Code}: {BitConverter.ToString(bytes)}");
}
// StopAll stops every world before the process ends.
World.StopAll();
// The debug channel's Login subscription keeps a foreground thread, so the process is ended here.
Environment.Exit(0);

// Maps the entity's PLC type onto the Core one. Any other value throws, which aborts building the
// model.
static WCS.Core.PLCType ToCore(WCS.Entity.PLCType type) => type switch
{
    WCS.Entity.PLCType.西门子 => WCS.Core.PLCType.Siemens,
    WCS.Entity.PLCType.三菱 => WCS.Core.PLCType.Mitsubishi,
    WCS.Entity.PLCType.欧姆龙 => WCS.Core.PLCType.Omron,
    _ => throw new NotSupportedException("不支持的PLC类型:" + type)
};

/// <summary>
/// This is the context behind DB.Do's default and DB&lt;DemoDb&gt;, with one set per configuration
/// table.
/// </summary>
public class DemoDb : DbContext
{
    /// <summary>
    /// One static logger factory is shared by every DemoDb instance. Its EFLoggerProvider prints
    /// only the SQL that is executed.
    /// </summary>
    static readonly ILoggerFactory SqlLog = LoggerFactory.Create(v => v.AddProvider(new EFLoggerProvider()));

    public DbSet<WCS_PLC> WCS_PLC { get; set; }
    public DbSet<WCS_DATABLOCK> WCS_DATABLOCK { get; set; }
    public DbSet<WCS_DEVICE> WCS_DEVICE { get; set; }
    public DbSet<WCS_DEVICEPROTOCOL> WCS_DEVICEPROTOCOL { get; set; }
    public DbSet<WCS_ROUTE> WCS_ROUTE { get; set; }
    public DbSet<WCS_PATH> WCS_PATH { get; set; }
    public DbSet<WCS_PATHPOINT> WCS_PATHPOINT { get; set; }
    public DbSet<WCS_CMD> WCS_CMD { get; set; }
    public DbSet<WCS_EXCEPTION> WCS_EXCEPTION { get; set; }

    /// <summary>
    /// The connection string comes from WCS_PG and falls back to a local database.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) => options
        .UseNpgsql(Environment.GetEnvironmentVariable("WCS_PG") ?? "Host=127.0.0.1;Port=5432;Username=wcs;Password=wcs;Database=wcs")
        .UseLoggerFactory(SqlLog);
}

/// <summary>
/// This is the protocol of each station's four-byte slot; the world serves it as a proxy whose
/// property reads and writes go to the PLC.
/// </summary>
public interface IStation
{
    /// <summary>任务号,0为空闲</summary>
    short TaskNo { get; set; }
}

/// <summary>
/// The primary constructor captures the Redis address, and every PLCInfo gets its own virtual Redis
/// PLC.
/// </summary>
public class RedisPlcCreater(string redis) : IPLCAccessorCreater
{
    public IPLCAccessor Create(PLCInfo data) => new VitrualRedisPLC(data, redis);
}

public class DemoProxy : ProtocolProxyBase
{
    public DemoProxy(Device dev, ProtocolInfo info, Type protocolType, World world) : base(dev, info, protocolType, world) { }

    /// <summary>
    /// Runs when the proxy's bytes change on a refresh, and prints which device changed.
    /// </summary>
    protected override void DataChanged() => Console.WriteLine($"{Device.Code} 数据变化");
}

/// <summary>
/// OnLog prints and stores log objects through ToString, so the record returns its text alone.
/// </summary>
public record DemoLog(string Text) : ILog
{
    public override string ToString() => Text;
}

[Description("演示世界")]
public class DemoWorld : World
{
    /// <summary>
    /// Log lines are kept per channel name: OnLog appends them and GetChannelMsg drains them.
    /// </summary>
    readonly ConcurrentDictionary<string, List<string>> logs = new();

    /// <summary>
    /// Sets the length of a frame, in milliseconds.
    /// </summary>
    protected override int Interval => 200;
    /// <summary>
    /// Prints the base exception's message, so a wrapped error shows its innermost cause.
    /// </summary>
    protected override void OnError(Channel channel, Exception exception) => Console.WriteLine($"{channel}: {exception.GetBaseException().Message}");
    protected override void OnInternalLog(Channel channel, string msg) { }

    protected override void OnLog(Channel channel, object logObj)
    {
        Console.WriteLine($"{channel}: {logObj}");
        // GetOrAdd creates a channel's list the first time that channel logs.
        logs.GetOrAdd(channel.ToString(), _ => new()).AddSafe(logObj.ToString());
    }

    /// <summary>
    /// TryRemove returns the channel's lines and drops them at once, so each line is handed out
    /// only once; a channel with nothing logged yields an empty sequence.
    /// </summary>
    protected override IEnumerable<string> GetChannelMsg(Channel channel) =>
        logs.TryRemove(channel.ToString(), out var lines) ? lines : Array.Empty<string>();
}

/// <summary>Moves each station's task to the next station once that one is free.</summary>
[BelongTo(typeof(DemoWorld))]
[Description("输送")]
public class MoveSystem : DeviceSystem<Device<IStation>>
{
    protected override bool ParallelDo => false;
    protected override bool SaveLogsToFile => false;
    /// <summary>
    /// Every device offered to this system is accepted.
    /// </summary>
    public override bool Select(Device dev) => true;

    /// <summary>
    /// A task moves one hop only when the next station is free. For example, if S1 holds 1 and S2
    /// holds 0, then S2 becomes 1 and S1 becomes 0. A busy next station leaves the task where it is
    /// until a later frame.
    /// </summary>
    public override void Do(Device<IStation> obj)
    {
        var task = obj.Data.TaskNo;
        // Only the first target is followed, and the last station has none, so its task stays put.
        var next = obj.Entity.Targets.FirstOrDefault();
        if (task == 0 || next == null)
            return;
        // Protocol<IStation>(World) gives the next station's proxy in this world, and writing to
        // it goes to that station's PLC slot.
        var nextStation = next.Protocol<IStation>(World);
        if (nextStation.TaskNo != 0)
            return;
        // The next station is written before this one is cleared, so the task number is never
        // absent from both.
        nextStation.TaskNo = task;
        obj.Data.TaskNo = 0;
        World.Log(new DemoLog($"任务{task}: {obj.Entity.Code} → {next.Code}"));
    }
}

/// <summary>Puts a task on a free station; the result says whether it did.</summary>
[BelongTo(typeof(DemoWorld))]
[Description("下发任务")]
public class PutTaskSystem : ServiceSystem<(short Task, string Station), bool>
{
    /// <summary>
    /// Device.Find throws for an unknown code, and that exception leaves Invoke. A station already
    /// holding a task gives false and is left unchanged.
    /// </summary>
    protected override bool Do((short Task, string Station) obj)
    {
        var station = Device.Find(obj.Station).Protocol<IStation>(World);
        if (station.TaskNo != 0)
            return false;
        station.TaskNo = obj.Task;
        World.Log(new DemoLog($"任务{obj.Task}已放到{obj.Station}"));
        return true;
    }
}

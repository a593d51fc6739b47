/*
 * These tests run against PostgreSQL to check DBHelper's transaction helpers (DB, DB2 and the
 * typed DB<...>), the SQL logger and the WCS entity model. TestDatabase recreates the "wcs_test"
 * database once for the class, and the tests then share it. Each test adds PLCs with codes of its
 * own, and PlcCodes reads them back in a separate call, so only committed rows are seen. OtherDb
 * is a second context type on the same database, which lets one transaction helper span two
 * contexts.
 */
using System.ComponentModel.DataAnnotations;
using DBHelper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using WCS.Entity;
using Xunit;

namespace WCS.Tests;

/// <summary>The application's DbContext, on a database of the tests' own.</summary>
public class TestDb : DbContext
{
    /// <summary>
    /// This static factory is shared by all TestDb and OtherDb instances.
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
    /// Only the database name is replaced, so the tests use the server and credentials from WCS_PG
    /// but never touch the application's database.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) => options
        .UseNpgsql(new NpgsqlConnectionStringBuilder(Settings.Pg) { Database = "wcs_test" }.ConnectionString)
        .UseLoggerFactory(SqlLog);
}

/// <summary>
/// This is a separate context type over the same tables, so the helpers open a second context.
/// </summary>
public class OtherDb : TestDb { }

public class TestDatabase
{
    public TestDatabase()
    {
        // The switch is set before the first context connects.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using var db = new TestDb();
        // Deleting before creating gives each run an empty schema, whatever earlier runs left
        // behind.
        db.Database.EnsureDeleted();
        db.Database.EnsureCreated();
    }
}

public class DbTests : IClassFixture<TestDatabase>
{
    /// <summary>
    /// The helper fills the required columns; a PLC without UPDATEUSER fails with a NOT NULL
    /// violation, which the later tests use on purpose.
    /// </summary>
    static WCS_PLC Plc(string code) => new() { CODE = code, NAME = code, IP = "plc", UPDATEUSER = "test" };

    /// <summary>
    /// The codes are read in a fresh call, after any earlier transaction has committed or rolled
    /// back.
    /// </summary>
    static List<string> PlcCodes() => DB<TestDb>.Do(ctx => ctx.WCS_PLC.Select(v => v.CODE).ToList());

    [Fact]
    public void DbDoCommitsOnReturnAndRollsBackOnThrow()
    {
        // With no default context type set, DB.Do throws before running its body.
        DB.SetDefaultDbContextType(null);
        Assert.Equal("请先设置默认数据库,调用静态方法SetDefaultDbContextType()", Assert.Throws<Exception>(() => DB.Do(db => db.Default)).Message);
        DB.SetDefaultDbContextType<TestDb>();

        DB.Do(db =>
        {
            // db.Default is the same instance as the context of the default type.
            Assert.Same(db.Default, db.Context(typeof(TestDb)));
            db.Default.Add(Plc("P-DO1"));
            // SaveChanges writes inside the transaction, and the commit comes only when the body
            // returns.
            db.Default.SaveChanges();
        });
        // The throw comes after SaveChanges, so P-DO2 is rolled back although it was already
        // written.
        Assert.Throws<Exception>(() => DB.Do(db =>
        {
            db.Default.Add(Plc("P-DO2"));
            db.Default.SaveChanges();
            throw new Exception("失败");
        }));
        var codes = PlcCodes();
        Assert.Contains("P-DO1", codes);
        Assert.DoesNotContain("P-DO2", codes);

        var invalid = new EntityValidationException();
        invalid.EntityValidationErrors.Add(new ValidationResult("名称必填", new[] { "NAME", "CODE" }));
        invalid.EntityValidationErrors.Add(new ValidationResult("IP必填"));
        // The message gives the number of errors, then only the first error's member names, one
        // per line, and then its text.
        Assert.Equal("有2条数据验证失败，首条错误信息:\nNAME\nCODE\n名称必填", Assert.Throws<Exception>(() => DB.Do(db => { throw invalid; })).Message);
    }

    [Fact]
    public void Db2CommitsEveryContextOrRollsAllBack()
    {
        // Both contexts commit together when the body returns, without a SaveChanges call.
        DB2.Do(db =>
        {
            db.Context<TestDb>().Add(Plc("P-D2A"));
            db.Context<OtherDb>().Add(Plc("P-D2B"));
        });
        // the second context's save fails (UPDATEUSER is NOT NULL) after the first one's succeeded
        var error = Assert.ThrowsAny<Exception>(() => DB2.Do(db =>
        {
            db.Context<TestDb>().Add(Plc("P-D2C"));
            db.Context<OtherDb>().Add(new WCS_PLC { CODE = "P-D2D" });
        }));
        // The exception that escapes is the innermost PostgresException, so the NOT NULL state can
        // be checked.
        Assert.Equal(PostgresErrorCodes.NotNullViolation, Assert.IsType<PostgresException>(error).SqlState);
        var codes = PlcCodes();
        Assert.Contains("P-D2A", codes);
        Assert.Contains("P-D2B", codes);
        // P-D2C was saved by the first context, yet it is gone, because the whole transaction was
        // rolled back.
        Assert.DoesNotContain("P-D2C", codes);
    }

    [Fact]
    public void TypedDbDoCommitsAndRollsBackEveryContext()
    {
        // The count of nine matches TestDb's nine DbSets.
        Assert.Equal(9, DB<TestDb>.EntityTypes.Count());
        Assert.Contains(typeof(WCS_PATHPOINT), DB<TestDb>.EntityTypes);

        DB<TestDb>.Do(ctx => ctx.Add(Plc("P-T1")));
        // The same context type may appear twice; here only the third parameter is used.
        DB<TestDb, OtherDb, TestDb>.Do((a, b, c) => c.Add(Plc("P-T2")));
        var error = Assert.ThrowsAny<Exception>(() => DB<TestDb, OtherDb>.Do((a, b) =>
        {
            a.Add(Plc("P-T3"));
            b.Add(new WCS_PLC { CODE = "P-T4" });
        }));
        // the innermost exception, not EF's DbUpdateException
        Assert.IsType<PostgresException>(error);
        var codes = PlcCodes();
        Assert.Contains("P-T1", codes);
        Assert.Contains("P-T2", codes);
        // The failure in b also rolls back a's P-T3.
        Assert.DoesNotContain("P-T3", codes);
    }

    [Fact]
    public void EfLoggerPrintsOnlyTheExecutedSql()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // The console is redirected to capture the logger's output, and finally restores it even
        // when the query throws.
        Console.SetOut(output);
        try
        {
            DB<TestDb>.Do(ctx => ctx.WCS_CMD.Where(v => v.PROPERTY == "日志测试").ToList());
            var provider = new EFLoggerProvider();
            // A debug message on the SQL command category and an information message on another
            // category are both left unprinted.
            provider.CreateLogger("Microsoft.EntityFrameworkCore.Database.Command").LogDebug("调试消息");
            provider.CreateLogger("Microsoft.EntityFrameworkCore.Infrastructure").LogInformation("其他消息");
        }
        finally
        {
            Console.SetOut(console);
        }
        var text = output.ToString();
        Assert.Contains("FROM \"WCS_CMD\"", text);
        // The parameter value appears quoted in the printed SQL.
        Assert.Contains("'日志测试'", text);
        Assert.DoesNotContain("调试消息", text);
        Assert.DoesNotContain("其他消息", text);
    }

    [Fact]
    public void EntityModelRoundTripsWithItsRelations()
    {
        // DB<TestDb>.Do saves the context itself, so the whole graph is inserted without calling
        // SaveChanges.
        DB<TestDb>.Do(ctx =>
        {
            var plc = Plc("P-E1");
            plc.TYPE = PLCType.三菱;
            var block = new WCS_DATABLOCK { CODE = "DB-E1", NAME = "块", PLC = plc, NO = 5, PROTOCOL = typeof(IStation).AssemblyQualifiedName, UPDATEUSER = "test" };
            var start = new WCS_DEVICE { CODE = "E1", NAME = "起点", UPDATEUSER = "test" };
            var end = new WCS_DEVICE { CODE = "E2", NAME = "终点", UPDATEUSER = "test" };
            ctx.AddRange(
                new WCS_DEVICEPROTOCOL { DEVICE = start, DB = block, POSITION = 8, UPDATEUSER = "test" },
                new WCS_ROUTE { DEVICE = start, NEXT = end, UPDATEUSER = "test" },
                new WCS_PATH { START = start, END = end, PATH = "E1-E2", UPDATEUSER = "test" },
                new WCS_PATHPOINT { START = start, END = end, DEVICE = end, PREV = start, UPDATEUSER = "test" },
                new WCS_CMD { DEVICE_CODE = "E1", PROTOCOL = "IStation", PROPERTY = "TaskNo", VALUE = "7", UPDATEUSER = "test" },
                new WCS_EXCEPTION { MSG = "异常", STARTTIME = DateTime.Now, TIMES = 2, UPDATEUSER = "test" });
        });

        // A plain tracked context is opened, so the edit below can be saved on it directly.
        using var ctx = new TestDb();
        var dev = ctx.WCS_DEVICE
            .Include(v => v.PROTOCOLS).ThenInclude(v => v.DB).ThenInclude(v => v.PLC)
            .Include(v => v.ROUTES).ThenInclude(v => v.NEXT)
            .Include(v => v.PATHS).ThenInclude(v => v.END)
            .Single(v => v.CODE == "E1");
        var protocol = Assert.Single(dev.PROTOCOLS);
        Assert.Equal(((short)8, 5, PLCType.三菱), (protocol.POSITION, protocol.DB.NO, protocol.DB.PLC.TYPE));
        Assert.Equal(typeof(IStation), protocol.DB.GetProtocolType());
        // A protocol name that resolves to no type gives null rather than throwing.
        Assert.Null(new WCS_DATABLOCK { PROTOCOL = "WCS.Tests.NoSuchProtocol" }.GetProtocolType());
        Assert.Equal("E2", Assert.Single(dev.ROUTES).NEXT.CODE);
        Assert.Equal("E2", Assert.Single(dev.PATHS).END.CODE);
        var point = ctx.WCS_PATHPOINT.Include(v => v.DEVICE).Include(v => v.PREV).Include(v => v.NEXT).Single(v => v.START.CODE == "E1");
        // NEXT was never set, so it comes back null.
        Assert.Equal(("E2", "E1", null), (point.DEVICE.CODE, point.PREV.CODE, point.NEXT));
        Assert.Equal("7", ctx.WCS_CMD.Single(v => v.DEVICE_CODE == "E1").VALUE);
        Assert.Equal(2, ctx.WCS_EXCEPTION.Single(v => v.MSG == "异常").TIMES);

        var copy = protocol.DB.PLC.Copy<WCS_PLC>();
        Assert.NotSame(protocol.DB.PLC, copy);
        // PORT was never set on this PLC, yet it comes back as 102 on the copy.
        Assert.Equal(("P-E1", PLCType.三菱, 102), (copy.CODE, copy.TYPE, copy.PORT));

        protocol.DB.PLC.NAME = "改名";
        // The tracked change is saved through the plain context, outside any helper.
        ctx.SaveChanges();
        Assert.Equal("改名", DB<TestDb>.Do(c => c.WCS_PLC.Single(v => v.CODE == "P-E1").NAME));
    }
}

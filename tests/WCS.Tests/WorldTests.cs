using System.ComponentModel;
using WCS.Core;
using Xunit;

namespace WCS.Tests;

[Description("测试世界")]
public class TestWorld : World
{
    protected override int Interval => 50;
    public int Frames;
    protected override void BeforeUpdate() => Interlocked.Increment(ref Frames);
    protected override void OnError(Channel channel, Exception exception) { }
    protected override void OnInternalLog(Channel channel, string msg) { }
    protected override void OnLog(Channel channel, object logObj) { }
    protected override IEnumerable<string> GetChannelMsg(Channel channel) => Array.Empty<string>();
}

[BelongTo(typeof(TestWorld))]
public class RunSystem : ServiceSystem<Func<object>, object>
{
    protected override object Do(Func<object> obj) => obj();
}

public class WorldTests
{
    [Fact]
    public void StartAllRunsTheWorld()
    {
        Configs.DebugRedisUrl = Environment.GetEnvironmentVariable("WCS_REDIS") ?? "127.0.0.1:6379";
        World.StartAll();
        var world = World.GetWorldInstance<TestWorld>();
        Assert.Same(world, World.GetSystemInstance<RunSystem>().World);
        Assert.True((bool)world.GetSystem<RunSystem>().Invoke(() => world.Frames > 0));
        World.StopAll();
    }
}

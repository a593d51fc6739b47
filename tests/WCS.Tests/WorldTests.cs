/*
 * Integration tests run against the single shared App.World: system lookup and grouping by order
 * attributes, frame counting, stopping and restarting the loops, errors for bad system setups,
 * per-device systems, calls run on the world's thread, and publishing on the Redis debug channel.
 * Tests that change shared state, StopAll and OrderWorld.Types, put it back so later tests still
 * see a running world.
 */
using System.Collections.Concurrent;
using WCS.Core;
using Xunit;

namespace WCS.Tests;

public class WorldTests
{
    [Fact]
    public void WorldRunsItsSystemsInOrderedGroupsEachFrame()
    {
        var world = App.World;
        // The static lookup returns the same instance that is bound to App.World.
        Assert.Same(world, World.GetSystemInstance<RunSystem>().World);
        Assert.Same(World.GetSystemInstance<QueueSystem>(), world.GetSystem<QueueSystem>());
        // EarlySystem, Before LateSystem, shares the first group with FirstSystem; LateSystem, After
        // FirstSystem, is alone in the last group.
        var systems = world.Systems.Select(v => v.GetType()).ToList();
        Assert.Equal(typeof(LateSystem), systems.Last());
        Assert.Contains(typeof(EarlySystem), systems);
        Assert.Contains(typeof(FirstSystem), systems);

        // The assert below relies on NextFrame returning only after Frames has advanced.
        var frames = world.Frames;
        App.NextFrame();
        Assert.True(world.Frames > frames);

        var frame = new WorkTimes { Key = "帧", Total = 30, Items = { new() { Key = "读取PLC数据", Total = 5 }, new() { Key = "系统业务", Total = 20 } } };
        // The 5-unit item is left out of the text, while the 20-unit item appears with its own
        // detail count of 0.
        Assert.Equal("[帧,明细:2,耗时:30] > [系统业务,明细:0,耗时:20]", frame.GetInfo());
    }

    [Fact]
    public void StopAllEndsTheLoops()
    {
        var world = App.World;
        try
        {
            World.StopAll();
            // The first pause lets the loops end; Frames must then stay unchanged over a second
            // pause.
            Thread.Sleep(300);
            var frames = world.Frames;
            Thread.Sleep(300);
            Assert.Equal(frames, world.Frames);
        }
        finally
        {
            // Restarting in finally keeps the world running for the other tests.
            world.Start();
        }
    }

    [Fact]
    public void UnknownSystemsAndBadOrdersThrow()
    {
        // A type missing from the world and a type without BelongToAttribute fail with different
        // messages.
        Assert.Equal("世界TestWorld中不存在系统LoopA", Assert.Throws<Exception>(() => App.World.GetSystem<LoopA>()).Message);
        Assert.Equal("系统：LoopA未设置BelongToAttribute", Assert.Throws<Exception>(() => World.GetSystemInstance<LoopA>()).Message);

        // Types feeds OrderWorld.Init: an order targeting a system of another world fails, and
        // LoopA and LoopB ordering each other form a cycle.
        OrderWorld.Types = new[] { typeof(CrossWorldSystem) };
        Assert.StartsWith("OrderAttribute设置错误,与目标不属于同一世界", Assert.Throws<Exception>(() => new OrderWorld().Init()).Message);
        OrderWorld.Types = new[] { typeof(LoopA), typeof(LoopB) };
        Assert.StartsWith("OrderAttribute设置错误,导致死循环", Assert.Throws<Exception>(() => new OrderWorld().Init()).Message);
        // Emptied so that later uses of OrderWorld start with no types.
        OrderWorld.Types = Array.Empty<Type>();
    }

    [Fact]
    public void DeviceSystemsRunEveryDeviceAndReportFailures()
    {
        var stations = App.System<StationSystem>();
        var data = App.System<DataSystem>();
        Assert.Equal(new[] { "T1", "T2", "T3" }, stations.Objects.Select(v => v.Entity.Code).Order());
        Assert.Equal(new[] { "D1", "D2", "D3" }, data.Objects.Select(v => v.Entity.Code).Order());

        // Run counters are captured before the frame and compared pairwise with Zip afterwards.
        var runs = new[] { stations.Runs["T1"], stations.Runs["T3"], data.Runs["D1"], data.Runs["D3"] };
        App.NextFrame();
        // T2 throws every frame; the others still run.
        Assert.All(new[] { stations.Runs["T1"], stations.Runs["T3"], data.Runs["D1"], data.Runs["D3"] }.Zip(runs), v => Assert.True(v.First > v.Second));
        // Errors are keyed by world, method, system and device code.
        Assert.Contains(("测试世界-DoLogics-StationSystem-T2", "设备故障T2"), App.World.Errors);
    }

    [Fact]
    public void ServiceSystemsRunCallsInTheWorldsFrame()
    {
        var me = Environment.CurrentManagedThreadId;
        // App.Run runs the delegate on another thread and hands its result back.
        Assert.NotEqual(me, App.Run(() => Environment.CurrentManagedThreadId));
        // An exception thrown inside Invoke reaches the caller with its message unchanged.
        Assert.Equal("失败", Assert.Throws<Exception>(() => App.System<RunSystem>().Invoke(() => throw new Exception("失败"))).Message);

        var queue = App.System<QueueSystem>();
        // Invoke only enqueues the text; it is handled during the next frame, on a thread other
        // than the test's.
        queue.Invoke("q1");
        App.NextFrame();
        Assert.Contains(queue.Done, v => v.Text == "q1" && v.Thread != me);
    }

    [Fact]
    public void DebugChannelPublishesToLoggedInPatternsFor20Seconds()
    {
        var queue = App.System<QueueSystem>();
        var got = new ConcurrentQueue<(string Channel, string Message)>();
        using var redis = new FreeRedis.RedisClient(Settings.Redis);
        // The pattern matches channels made of four dash-separated parts; the pause gives the
        // subscription time to become active.
        using var sub = redis.PSubscribe("*-*-*-*", (channel, msg) => got.Enqueue((channel, msg?.ToString())));
        Thread.Sleep(200);

        queue.Invoke("b0");
        App.NextFrame();
        Thread.Sleep(200);
        // Before any Login, nothing is published.
        Assert.Empty(got);

        // Login carries comma-separated wildcard patterns: b1 matches "b*" and c1 matches none of
        // them.
        redis.Publish("Login", "测试世界-DoLogics-队列系统-b*,TestWorld-LoadPlcData-*");
        Thread.Sleep(300);
        queue.Invoke("b1");
        queue.Invoke("c1");
        App.NextFrame();
        Thread.Sleep(200);
        Assert.Contains(("测试世界-DoLogics-队列系统-b1", "日志b1"), got);
        Assert.DoesNotContain(got, v => v.Channel.EndsWith("c1"));
        // the block with no proxies fails its refresh every frame
        Assert.Contains(got, v => v.Channel == "TestWorld-LoadPlcData--test-s7_9");

        // Once the 20 seconds have passed, the login has lapsed, so b2 publishes nothing.
        Thread.Sleep(20000);
        got.Clear();
        queue.Invoke("b2");
        App.NextFrame();
        Thread.Sleep(200);
        Assert.Empty(got);
    }
}

/*
 * These tests cover the global Device registry: codes, protocols, flags and the links between
 * devices, plus DevicePath's search over targets. Devices live for the whole process, so each test
 * uses codes of its own (DV*, R*) that no other test creates.
 */
using WCS.Core;
using Xunit;

namespace WCS.Tests;

public class DeviceTests
{
    [Fact]
    public void DevicesKeepProtocolsFlagsAndTargets()
    {
        var a = new Device("DV1");
        var b = new Device("DV2");
        var c = new Device("DV3");
        Assert.Same(a, Device.Find("DV1"));
        Assert.Contains(b, Device.All);
        // A repeated code throws, and so does looking up a code that was never created.
        Assert.Equal("DV1设备号重复", Assert.Throws<Exception>(() => new Device("DV1")).Message);
        Assert.Equal("未找到设备DV9", Assert.Throws<Exception>(() => Device.Find("DV9")).Message);

        a.AddProtocol<IStation>(new ProtocolInfo { Position = 4 });
        Assert.True(a.HasProtocol<IStation>());
        Assert.False(a.HasProtocol(typeof(IData)));
        // Adding the same protocol type twice throws.
        Assert.Equal("DV1重复添加协议IStation", Assert.Throws<Exception>(() => a.AddProtocol<IStation>(new ProtocolInfo())).Message);

        // Adding a flag with a value keeps all values under that key, and SetFlag then replaces
        // them with one.
        a.AddFlag("类型", "入库");
        a.AddFlag("类型", "出库");
        Assert.Equal(new[] { "入库", "出库" }, a.GetFlags("类型"));
        a.SetFlag("类型", "出库");
        Assert.Equal("出库", a.GetFlag("类型"));
        Assert.False(a.HasFlag("类型", "入库"));
        // An unknown key gives an empty list.
        Assert.Empty(a.GetFlags("无"));
        a.AddFlag("A");
        a.AddFlag("B");
        Assert.True(a.HasFlag("A") && a.HasFlag("B"));
        // HasFlag with combined enum flags is true only when the device has each of them.
        a.AddFlag(DeviceFlags.扫码);
        a.AddFlag(DeviceFlags.称重);
        Assert.True(a.HasFlag(DeviceFlags.扫码 | DeviceFlags.称重));
        Assert.False(a.HasFlag(DeviceFlags.外检));
        Assert.False(b.HasFlag(DeviceFlags.扫码));

        a.AddTarget("DV2", "DV3");
        // Adding a target that is already present throws; Targets keep their insertion order.
        Assert.Equal("DV1已经存在目的地:DV2", Assert.Throws<Exception>(() => a.AddTarget("DV2")).Message);
        Assert.Equal(new[] { b, c }, a.Targets);
        // Adding a target also records the reverse link in the target's Sources.
        Assert.Equal(new[] { a }, b.Sources);
        Assert.Null(b.Parent);
        b.Parent = a;
        Assert.Same(a, b.Parent);
    }

    [Fact]
    public void PathsListEveryRouteWithoutCyclesAndPickTheShortest()
    {
        // R1 → R2 → R3 → R4, R1 → R3, and R3 back to R1
        for (int i = 1; i <= 4; i++)
            new Device("R" + i);
        Device.Find("R1").AddTarget("R2", "R3");
        Device.Find("R2").AddTarget("R3");
        Device.Find("R3").AddTarget("R4", "R1");

        static string Points(DevicePath path) => string.Join(",", path.Points.Select(v => v.Code));
        // R3's link back to R1 is never followed, because paths don't revisit a device. Each
        // path's Points leave out R1.
        Assert.Equal(new[] { "R2,R3,R4", "R3,R4" }, DevicePath.GetPaths("R1", "R4").Select(Points).Order());
        var best = DevicePath.GetPath("R1", "R4");
        // The two-point path R3,R4 wins over the three-point R2,R3,R4.
        Assert.Equal(("R1", "R4", "R3,R4"), (best.From, best.To, Points(best)));
        // R4 has no targets, so no path exists and GetPath returns null.
        Assert.Null(DevicePath.GetPath("R4", "R1"));
    }
}

/*
 * Unit tests for WCS.Core helper extensions: bit reads and writes on byte, ushort, uint and ulong,
 * rendering of condition expressions with captured values put in place, Description lookup on
 * enums and systems, and AddSafe on a list shared by parallel threads.
 */
using System.Linq.Expressions;
using WCS.Core;
using Xunit;

namespace WCS.Tests;

public class HelperTests
{
    [Fact]
    public void BitHelpersGetAndSetBitsOfEveryWidth()
    {
        Assert.True(((byte)0b100).GetBit(2));
        // An index equal to the width reads false instead of throwing, and setting bit 8 below
        // leaves the byte unchanged.
        Assert.False(((byte)0xFF).GetBit(8));
        Assert.Equal((byte)0b101, ((byte)0b100).SetBit(0, true));
        Assert.Equal((byte)0, ((byte)0b100).SetBit(2, false));
        Assert.Equal((byte)0b100, ((byte)0b100).SetBit(8, true));

        // GetBits(4, 3) takes three bits from bit 4: 0b1011_0000 shifted right by 4 gives 0b1011,
        // and its low three bits 0b011 give 3.
        Assert.Equal((ushort)3, ((ushort)0b1011_0000).GetBits(4, 3));
        // Bits 4 to 6 become 111 and bit 7 was already set, so the result is 0b1111_0000.
        Assert.Equal((ushort)0b1111_0000, ((ushort)0b1011_0000).SetBits(4, 3, 0b1111));
        Assert.True(((ushort)0).SetBit(15, true).GetBit(15));

        Assert.Equal(0x8000_0001u, 1u.SetBit(31, true));
        Assert.Equal(0xFFFF_FFFFu, 0u.SetBits(0, 32, 0xFFFF_FFFF));
        // The low three bits of 0xF5 are 101, which is 5.
        Assert.Equal(5u, 0xF5u.GetBits(0, 3));

        Assert.Equal(1ul << 63, 0ul.SetBit(63, true));
        // Bits 60 to 63 of 1ul << 63 are 1000, which is 8.
        Assert.Equal(8ul, (1ul << 63).GetBits(60, 4));
        Assert.False((1ul << 63).GetBit(64));
    }

    [Fact]
    public void ConditionTextPutsInCapturedValuesWithoutConverts()
    {
        short length = 3;
        // Comparing the short length with the int Length adds a Convert, yet the expected text
        // shows only the value 3.
        Expression<Func<Device, bool>> exp = v => v.Code.Length == length || v.HasFlag(DeviceFlags.扫码);
        Assert.Equal("(Device v) => ((v.Code.Length == 3) OrElse v.HasFlag(扫码))", exp.ExpToString());
        // the Convert is the last argument of a call with two
        exp = v => Math.Max(v.Code.Length, length) > 0;
        Assert.Equal("(Device v) => (Max(v.Code.Length, 3) > 0)", exp.ExpToString());
    }

    [Fact]
    public void DescriptionsFallBackToTheName()
    {
        Assert.Equal("西门子", PLCType.Siemens.Description());
        Assert.Equal("扫码", DeviceFlags.扫码.Description());
        Assert.Equal("扫码, 称重", (DeviceFlags.扫码 | DeviceFlags.称重).Description());
        Assert.Equal("队列系统", App.System<QueueSystem>().Description);
        // RunSystem has no description, so its type name is returned.
        Assert.Equal("RunSystem", App.System<RunSystem>().Description);

        var list = new List<int>();
        // 1000 parallel adds plus one array of two give 1002, so AddSafe adds each array element
        // and loses no add under concurrency.
        Parallel.For(0, 1000, i => list.AddSafe(i));
        list.AddSafe(new[] { 1, 2 });
        Assert.Equal(1002, list.Count);
    }
}

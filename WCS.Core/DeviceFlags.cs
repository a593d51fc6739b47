/*
 * Each member is a single distinct bit, from 1 up to 1 << 13, so several can be combined with
 * bitwise OR and tested by masking.
 */
namespace WCS.Core;

[Flags]
public enum DeviceFlags
{
    扫码 = 0b1,
    称重 = 0b10,
    外检 = 0b100,
    顶升 = 0b1000,
    移栽 = 0b10000,
    旋转 = 0b100000,
    入库 = 0b1000000,
    出库 = 0b10000000,
    巷道口 = 0b100000000,
    RGV口 = 0b1000000000,
    AGV口 = 0b10000000000,

    直轨 = 0b100000000000,
    弯轨 = 0b1000000000000,
    环轨 = 0b10000000000000
}

/*
 * Declares raw byte reads and writes by data block and address, plus a factory that builds an
 * accessor from a PLCInfo.
 */
namespace WCS.Core;
//plc数据读取接口
public interface IPLCAccessor
{
    void WriteBytes(ushort db, ushort address, byte[] data);
    byte[] ReadBytes(ushort db, ushort address, ushort length);
}

public interface IPLCAccessorCreater
{
    IPLCAccessor Create(PLCInfo data);
}

/*
 * Stands in for a PLC by keeping each data block as one Redis string, keyed by PLC IP and block
 * number. On first use, both methods create a 50000-byte zero-filled string with SetNx, so
 * concurrent first callers cannot overwrite each other. They then read or write a byte range at
 * the given address.
 */
using FreeRedis;

namespace WCS.Core
{

    /// <summary>
    /// 虚拟PLC
    /// 使用redis当做buffer,对应item值
    /// </summary>
    public class VitrualRedisPLC : IPLCAccessor
    {
        public VitrualRedisPLC(PLCInfo plcInfo,string redisConnStr)
        {
            redis = new RedisClient(redisConnStr);
            this.plcInfo = plcInfo;
        }
        RedisClient redis;
        PLCInfo plcInfo;
        int dbLen = 50000;
        public byte[] ReadBytes(ushort db, ushort address, ushort length)
        {
            string key = $"{plcInfo.IP}-{db}";
            if (!redis.Exists(key))
            {
                redis.SetNx(key, new byte[dbLen]);
            }
            // GETRANGE takes an inclusive end, so address 10 with length 4 reads bytes 10 to 13.
            return redis.GetRange<byte[]>(key, address, address + length - 1);
        }

        public void WriteBytes(ushort db, ushort address, byte[] data)
        {
            string key = $"{plcInfo.IP}-{db}";
            if (!redis.Exists(key))
            {
                redis.SetNx(key, new byte[dbLen]); //Db块长度
            }
            redis.SetRange(key, address, data);
        }
    }
}

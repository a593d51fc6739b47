/*
 * Caches one PLC data block in memory and converts between its bytes and .NET values. Regist
 * collects protocol proxies. RefreshData then spans their positions, reads that byte range through
 * the PLC accessor and raises DbChanged when the bytes differ. Read walks a type recursively over
 * the cached bytes, advancing a shared bit cursor, while Write encodes values, sends them to the
 * PLC and patches the cache. Siemens PLCs get reversed byte order for numbers and a two-byte
 * string header. The small structs name a PLC, a block on it and a position within that block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace WCS.Core
{
    public struct PLCInfo
    {
        public string IP { get; set; }
        public int Port { get; set; }
        public int Slot { get; set; }
        public int Rack { get; set; }
        public PLCType Type { get; set; }
    }

    /// <summary>
    /// Identifies a data block by its number on one PLC.
    /// </summary>
    public struct DBInfo
    {
        public PLCInfo PLCInfo { get; set; }
        public ushort No { get; set; }
    }

    /// <summary>
    /// Places a protocol inside a data block; DataBlock treats Position as a byte offset, since it
    /// derives Start from it and multiplies Start by 8 for bit offsets.
    /// </summary>
    public struct ProtocolInfo
    {
        public DBInfo DBInfo { get; set; }
        public int Position { get; set; }
    }

    /// <summary>
    /// Both strings start empty rather than null.
    /// </summary>
    public abstract class DeviceData
    {
        public string Code { get; set; } = "";

        public string Message { get; set; } = "";

        public DateTime Frame { get; set; }
    }

    /// <summary>
    /// Derived classes supply Convert to turn a source value into T.
    /// </summary>
    public abstract class DeviceData<T> : DeviceData
    {
        protected abstract T Convert<TSource>(TSource source);

        public T Data { get; private set; }
    }

    public class DataBlock : EntityEx<DBInfo>
    {
        /// <summary>
        /// Raised by RefreshData with the new bytes only when the read differs from the cache;
        /// writes through this class update the cache without raising it.
        /// </summary>
        public event Action<byte[]> DbChanged;
        /// <summary>
        /// Byte offset of the first cached byte, the lowest registered proxy position; Read
        /// subtracts it from bit offsets and the write helpers subtract it to index the cache.
        /// </summary>
        public ushort Start { get; private set; }
        /// <summary>
        /// An end offset rather than a count: highest proxy position plus that proxy's byte count,
        /// so the cache holds Length - Start bytes.
        /// </summary>
        public ushort Length { get; private set; }
        /// <summary>
        /// Proxies whose positions define the refreshed range; Regist adds each proxy once.
        /// </summary>
        List<ProtocolProxyBase> ProxyList = new List<ProtocolProxyBase>();

        /// <summary>
        /// Set when the last RefreshData threw; Read refuses to decode while it is set, but Write
        /// does not check it.
        /// </summary>
        bool failed = false; //数据更新是否失败
        /// <summary>
        /// Starts empty, so the first non-empty read always counts as a change.
        /// </summary>
        byte[] Data = new byte[0];
        int id = 0;
        public DataBlock(DBInfo ent) : base(ent)
        {
            // Every instance joins the static DBList, and id becomes the list count after adding,
            // giving 1, 2, 3 in construction order.
            DBList.Add(this);
            id = DBList.Count;
        }

        public override string ToString()
        {
            return id.ToString();
        }

        /// <summary>
        /// Recomputes the range on each call from the current proxies, so proxies registered later
        /// widen it. Example: positions 10 (4 bytes) and 20 (6 bytes) give Start 10 and Length 26,
        /// so 16 bytes are read from offset 10. With no proxies, Min throws and the block is marked
        /// failed.
        /// </summary>
        public void RefreshData()
        {
            try
            {
                Start = (ushort)ProxyList.Min(v => v.Info.Position);

                var last = ProxyList.OrderBy(v => v.Info.Position).Last();
                Length = (ushort)(last.Info.Position + last.BytesCount);

                var data = new byte[0];

                // Locks the object returned by Entity.PLCInfo.Ex() around the accessor call;
                // WriteBytes and WriteBit lock the same expression.
                lock (Entity.PLCInfo.Ex())
                {
                    data = Entity.PLCInfo.Ex().Accessor.ReadBytes(Entity.No, Start, (ushort)(Length - Start));
                }

                // Compares contents, not references, so an unchanged block raises no event.
                if (!Data.SequenceEqual(data))
                {
                    Data = data;
                    DbChanged?.Invoke(Data);
                }


                failed = false;
            }
            catch
            {
                // Marks the block failed before rethrowing, so later Read calls stop with the
                // block number instead of decoding the previous bytes.
                failed = true;
                throw;
            }
        }

        public static List<DataBlock> DBList = new List<DataBlock>();



        /// <summary>
        /// Adds the proxy to the refresh range if it is new and returns a new PlcItem bound to this
        /// block; the range itself is recomputed only at the next RefreshData.
        /// </summary>
        public PlcItem<T> Regist<T>(ProtocolProxyBase proxy, string objid, string name, int start, byte arrLen = 1, byte strLen = 0)
        {
            if (!ProxyList.Contains(proxy))
                ProxyList.Add(proxy);

            return new PlcItem<T>(objid, name, this, start, arrLen, strLen);
        }


        /// <summary>
        /// Whole byte containing a bit offset, e.g. bit 13 lies in byte 1.
        /// </summary>
        ushort GetByteStart(int bitStart)
        {
            var byteStart = bitStart / 8;
            return (ushort)byteStart;
        }
        /// <summary>
        /// Bit within that byte, 0 to 7, e.g. bit 13 gives 5.
        /// </summary>
        ushort GetBitIndex(int bitStart)
        {
            return (ushort)(bitStart % 8);
        }

        /// <summary>
        /// bitStart is an absolute bit offset in the block, and subtracting Start*8 makes it
        /// relative to the cache. Example: Start 10 and bitStart 96 (byte 12) give 16, which is
        /// cache byte 2.
        /// </summary>
        public T Read<T>(int bitStart, int strLength, int arrLength)
        {
            bitStart -= Start * 8;
            return (T)Read(typeof(T), ref bitStart, strLength, arrLength);
        }

        /// <summary>
        /// Recursive decoder sharing one bit cursor: each branch reads its value at bitStart and
        /// advances it past what it consumed, so array elements and struct properties lie back to
        /// back.
        /// </summary>
        private object Read(Type type, ref int bitStart, int strLength, int arrLength)
        {
            if (failed)
                throw new Exception(Entity.No + "连接失败");

            if (type.IsArray)
            {
                var elementType = type.GetElementType();

                if (elementType.IsArray)
                {
                    throw new Exception("只支持一维数组");
                }

                // Arrays get exactly arrLength elements; each element is read with arrLength 0 and
                // the same strLength.
                var array = Array.CreateInstance(elementType, arrLength);

                for (int i = 0; i < array.Length; i++)
                {
                    var element = Read(elementType, ref bitStart, strLength, 0);
                    array.SetValue(element, i);
                }

                return array;
            }
            else if (typeof(IList).IsAssignableFrom(type))
            {
                // A list takes its element type from the first generic argument and keeps reading
                // until the cursor reaches the end of the cache, so it consumes everything after
                // its start.
                var genType = type.GetGenericArguments().First();
                var array = Activator.CreateInstance(type) as IList;

                while (bitStart < (Length - Start) * 8)
                {
                    var element = Read(genType, ref bitStart, strLength, 0);
                    array.Add(element);
                }

                return array;
            }
            else if (type == typeof(bool))
            {
                return ReadBit(ref bitStart);
            }
            else if (type == typeof(string))
            {
                return ReadString(ref bitStart, strLength);
            }
            else if (type.IsEnum)
            {
                return ReadEnum(type, ref bitStart);
            }
            else if (type.IsPrimitive)
            {
                // Siemens numbers are byte-reversed before conversion; other PLC types are taken
                // in the order received.
                var reverse = Entity.PLCInfo.Type == PLCType.Siemens;
                return ReadPrimitive(type, ref bitStart, reverse);
            }
            else
            {
                //结构体
                if (type.IsValueType)
                {
                    // 反射创建结构体实例
                    var instance = Activator.CreateInstance(type);

                    // 获取结构体的所有属性
                    PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

                    // Public instance properties are read in the order GetProperties returns them,
                    // each one continuing where the previous left off and receiving the same
                    // strLength and arrLength.
                    foreach (PropertyInfo property in properties)
                    {
                        var value = Read(property.PropertyType, ref bitStart, strLength, arrLength);
                        // instance is a boxed struct, so SetValue changes the very value that is
                        // returned.
                        property.SetValue(instance, value);
                    }

                    return instance;
                }

                //class需要在外边包装
                throw new Exception("类型不支持");
            }
        }

        /// <summary>
        /// Copies the first Marshal.SizeOf(type) bytes of dataBuffer into unmanaged memory and
        /// marshals a structure from them; the buffer is freed even if marshalling throws.
        /// dataBuffer must hold at least that many bytes.
        /// </summary>
        public static object ByteToStruct(Type type, byte[] dataBuffer)
        {


            int size = Marshal.SizeOf(type);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(dataBuffer, 0, buffer, size);
                return Marshal.PtrToStructure(buffer, type);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private string ReadString(ref int bitStart, int strLen)
        {
            // Both branches consume strLen bytes, the whole slot.
            if (Entity.PLCInfo.Type == PLCType.Siemens)
            {
                var bytes = ReadBytes(ref bitStart, (ushort)strLen);
                // Skips the header that WriteString puts first: maximum length, then actual length.
                return Configs.StringEncoding.GetString(bytes, 2, bytes[1]);
            }
            else
            {
                var bytes = ReadBytes(ref bitStart, (ushort)strLen);
                // Decodes the whole slot, so any padding bytes become part of the result.
                return Configs.StringEncoding.GetString(bytes);
            }
        }

        private object ReadEnum(Type enumType, ref int bitStart)
        {
            var type = enumType.GetEnumUnderlyingType();

            //标志枚举不反序
            bool reverse = false;
            if (enumType.GetCustomAttribute<FlagsAttribute>() == null)
            {
                reverse = Entity.PLCInfo.Type == PLCType.Siemens;
            }

            var obj = ReadPrimitive(type, ref bitStart, reverse);

            // Parses the number's text back into the enum type, so a value with no named member
            // still comes back as that enum.
            return Enum.Parse(enumType, obj.ToString());
        }


        /// <summary>
        /// Reads Marshal.SizeOf(type) bytes, e.g. 4 for int and 8 for double, reverses them if
        /// asked, then converts with BitConverter, which uses host byte order; byte returns its
        /// single byte directly.
        /// </summary>
        private object ReadPrimitive(Type type, ref int bitStart, bool reverse)
        {
            ushort length = (ushort)Marshal.SizeOf(type);

            if (type == typeof(bool))
                length = 1;

            var bytes = ReadBytes(ref bitStart, length);
            if (reverse)
                bytes = bytes.Reverse().ToArray();

            if (type == typeof(byte))
            {
                return bytes.First();
            }
            if (type == typeof(bool))
            {
                return BitConverter.ToBoolean(bytes, 0);
            }
            if (type == typeof(char))
            {
                return BitConverter.ToChar(bytes, 0);
            }
            if (type == typeof(short))
            {
                return BitConverter.ToInt16(bytes, 0);
            }
            if (type == typeof(ushort))
            {
                return BitConverter.ToUInt16(bytes, 0);
            }
            if (type == typeof(int))
            {
                return BitConverter.ToInt32(bytes, 0);
            }
            if (type == typeof(uint))
            {
                return BitConverter.ToUInt32(bytes, 0);
            }
            if (type == typeof(long))
            {
                return BitConverter.ToInt64(bytes, 0);
            }
            if (type == typeof(ulong))
            {
                return BitConverter.ToUInt64(bytes, 0);
            }
            if (type == typeof(float))
            {
                return BitConverter.ToSingle(bytes, 0);
            }
            if (type == typeof(double))
            {
                return BitConverter.ToDouble(bytes, 0);
            }
            else
            {
                throw new Exception("类型不支持");
            }
        }

        /// <summary>
        /// Returns a copy of length bytes from the cache, starting at the byte that holds bitStart,
        /// so a mid-byte offset is rounded down; the cursor then moves by length*8 bits. A range
        /// past the cache end throws, and the message lists the whole cache content.
        /// </summary>
        byte[] ReadBytes(ref int bitStart, ushort length)
        {
            var start = GetByteStart(bitStart);
            if (Data.Length < start + length)
            {

                string ds = "";
                foreach (var item in Data.ToList())
                {
                    ds += $"[{item}]";
                }

                var str = "读取数据的位置超出数据总长度:";
                str += $"Data--{Data.Length};";
                str += $"bitStart--{bitStart};";
                str += $"start--{start};";
                str += $"length--{length};";
                str += $"读取PLC传入参数{Entity.No},{Start}，{(ushort)(Length - Start)};";
                str += "Data内容--" + ds;
                throw new Exception(str);
            }



            var result = Data.Skip(start).Take(length).ToArray();

            bitStart += length * 8;
            return result;
        }

        /// <summary>
        /// Reads one bit from the cache and advances the cursor by one, so consecutive bools pack
        /// into bytes: offsets 8 to 15 are bits 0 to 7 of byte 1.
        /// </summary>
        private bool ReadBit(ref int bitStart)
        {
            var start = GetByteStart(bitStart);
            var target = Data.Skip(start).First();

            var index = GetBitIndex(bitStart);

            bitStart += 1;

            return target.GetBit(index);
        }

        /// <summary>
        /// Unlike Read, bitStart stays absolute here: WriteBytes and WriteBit use it as the PLC
        /// address and subtract Start only to index the cache.
        /// </summary>
        public void Write<T>(int bitStart, T value, int strLength, int arrLength)
        {
            Write(typeof(T), ref bitStart, value, strLength, arrLength);
        }

        /// <summary>
        /// Dispatches like Read but without lists or structs, which reach the unsupported-type
        /// exception.
        /// </summary>
        private void Write(Type type, ref int bitStart, object value, int strLength, int arrLength)
        {
            if (type.IsArray)
            {
                var elementType = type.GetElementType();

                if (elementType.IsArray)
                {
                    throw new Exception("只支持一维数组");
                }

                var array = value as Array;
                // A shorter array writes only its own elements and leaves the rest of the slot
                // untouched; each item is written under its runtime type.
                if (array.Length > arrLength)
                    throw new Exception("数组长度超出");

                foreach (var item in array)
                {
                    Write(item.GetType(), ref bitStart, item, strLength, arrLength);
                }


            }
            else if (type == typeof(bool))
            {
                WriteBit(ref bitStart, (bool)value);
            }
            else if (type == typeof(string))
            {
                WriteString(ref bitStart, value.ToString(), strLength);
            }
            else if (type.IsEnum)
            {
                WriteEnum(ref bitStart, value);
            }
            else if (type.IsPrimitive)
            {
                var reverse = Entity.PLCInfo.Type == PLCType.Siemens;
                WritePrimitive(ref bitStart, value, reverse);
            }
            else
            {
                throw new Exception("类型不支持");
            }

        }

        private void WriteString(ref int bitStart, string value, int strLen)
        {
            var bytes = Configs.StringEncoding.GetBytes(value);

            // Siemens strings carry a two-byte header of maximum length then actual length, e.g.
            // "AB" in a 10-byte slot writes 10, 2, 'A', 'B'; the header counts toward the slot.
            if (Entity.PLCInfo.Type == PLCType.Siemens)
            {
                var head = new byte[] { (byte)strLen, (byte)bytes.Length };
                bytes = head.Concat(bytes).ToArray();

            }
            if (bytes.Length > strLen)
                throw new Exception("字符串长度超出");
            // Fills the whole slot, so a shorter string leaves no characters of an older one.
            Array.Resize(ref bytes, strLen);

            WriteBytes(ref bitStart, bytes);
        }

        private void WriteEnum(ref int bitStart, object value)
        {
            var enumType = value.GetType();
            var type = enumType.GetEnumUnderlyingType();
            // Converts the enum to its underlying integer type so that WritePrimitive can encode
            // it; Flags enums stay unreversed, matching ReadEnum.
            var obj = Convert.ChangeType(value, type);

            bool reverse = false;
            if (enumType.GetCustomAttribute<FlagsAttribute>() == null)
            {
                reverse = Entity.PLCInfo.Type == PLCType.Siemens;
            }


            WritePrimitive(ref bitStart, obj, reverse);
        }

        /// <summary>
        /// Encodes only char, byte and the signed and unsigned 16-, 32- and 64-bit integers; float,
        /// double and every other type throw.
        /// </summary>
        private void WritePrimitive(ref int bitStart, object value, bool reverse)
        {
            var type = value.GetType();
            byte[] bytes;

            if (type == typeof(char))
            {
                bytes = BitConverter.GetBytes((char)value);
            }
            else if (type == typeof(byte))
            {
                bytes = new byte[] { (byte)value };
            }
            else if (type == typeof(short))
            {
                bytes = BitConverter.GetBytes((short)value);
            }
            else if (type == typeof(ushort))
            {
                bytes = BitConverter.GetBytes((ushort)value);
            }
            else if (type == typeof(int))
            {
                bytes = BitConverter.GetBytes((int)value);
            }
            else if (type == typeof(uint))
            {
                bytes = BitConverter.GetBytes((uint)value);
            }
            else if (type == typeof(long))
            {
                bytes = BitConverter.GetBytes((long)value);
            }
            else if (type == typeof(ulong))
            {
                bytes = BitConverter.GetBytes((ulong)value);
            }
            else
            {
                throw new Exception("类型不支持");
            }


            // The reversal mirrors ReadPrimitive, so a value that is written and then read comes
            // back unchanged.
            if (reverse)
                bytes = bytes.Reverse().ToArray();

            WriteBytes(ref bitStart, bytes);

        }

        /// <summary>
        /// Sends the bytes to the PLC first and copies them into the cache only after that
        /// succeeds, so a failed write leaves both the cache and the cursor unchanged. The lock
        /// covers both steps.
        /// </summary>
        void WriteBytes(ref int bitStart, byte[] data)
        {
            lock (Entity.PLCInfo.Ex())
            {
                var start = GetByteStart(bitStart);
                Entity.PLCInfo.Ex().Accessor.WriteBytes(Entity.No, start, data);
                // start - Start plus data.Length must fit within Data, otherwise CopyTo throws
                // after the PLC write has already happened.
                data.CopyTo(Data, start - Start);

                bitStart += data.Length * 8;
            }
        }

        /// <summary>
        /// Sets one bit by rewriting its whole byte: the other seven bits come from the cached
        /// byte, so they are sent back as last read or written here. Example: bit 13 with Start 0
        /// changes bit 5 of cached byte 1 and writes that byte to PLC byte 1.
        /// </summary>
        void WriteBit(ref int bitStart, bool flag)
        {
            lock (Entity.PLCInfo.Ex())
            {
                var start = GetByteStart(bitStart);
                var target = Data.Skip(start - Start).First();
                var index = GetBitIndex(bitStart);
                target = target.SetBit(index, flag);
                var bytes = new byte[] { target };
                Entity.PLCInfo.Ex().Accessor.WriteBytes(Entity.No, start, bytes);
                bytes.CopyTo(Data, start - Start);

                bitStart += 1;
            }
        }
    }
}

/*
 * Maps a device's protocol interfaces onto a span of a PLC data block. The constructor goes
 * through every property of the interfaces the runtime type implements. It gives each property an
 * aligned bit offset, registers a typed PlcItem for it on the DataBlock and records the total span
 * in BytesCount. Get and Set read or write those items by property name. On each block update, the
 * DbChanged handler cuts this span out and calls DataChanged when the bytes differ.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;

namespace WCS.Core
{

    /// <summary>
    /// 设备代理基类
    /// </summary>
    public abstract class ProtocolProxyBase : IProtocolProxy
    {
        /// <summary>
        /// 信息
        /// </summary>
        public ProtocolInfo Info { get; private set; }

        /// <summary>
        /// 总字节数
        /// </summary>
        public ushort BytesCount { get; private set; }

        /// <summary>
        /// 设备
        /// </summary>
        public Device Device { get; private set; }


        /// <summary>
        /// A new identifier for each proxy instance, passed to DataBlock.Regist with every item.
        /// </summary>
        string Id = Guid.NewGuid().ToString();

        /// <summary>
        /// PLC值
        /// </summary>
        Dictionary<string, PlcItem> Items = new Dictionary<string, PlcItem>();
        Type ProtocolType;
        Type ProtocolDataType;
        DataBlock Db;
        /// <summary>
        /// Starts empty, so the first block update with a non-empty span always counts as a change.
        /// </summary>
        byte[] Data = new byte[0];

        /// <summary>
        /// 控制器
        /// </summary>
        /// <param name="dev">设备</param>
        /// <param name="info">协议信息</param>
        /// <param name="protocolType">协议接口类型</param>
        public ProtocolProxyBase(Device dev, ProtocolInfo info, Type protocolType, World world)
        {
            this.Device = dev;
            Info = info;
            Db = info.DBInfo.Ex(world);
            Db.DbChanged += Db_DbChanged;
            ProtocolType = protocolType;

            //读取所有协议接口
            int offset = info.Position * 8;
            // Offsets are counted in bits from the proxy's start byte: Position 10 starts at bit
            // 80.
            var types = GetType().GetInterfaces().ToList();
            var properties = types.SelectMany(v => v.GetProperties()).ToArray();
            foreach (var property in properties)
            {
                if (property.GetIndexParameters().Length > 0)
                    continue;
                // Skips properties that this base class declares itself, such as Info, BytesCount
                // and Device, so only the interfaces' data fields are laid out.
                if (typeof(ProtocolProxyBase).GetProperty(property.Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) != null)
                    continue;

                //地址偏移量,数值不可以跨过16的边界,更换块大小
                int alignment = 0;
                Type pt = property.PropertyType;
                if (pt.IsEnum) pt = pt.GetEnumUnderlyingType();
                if (pt == typeof(bool))
                {
                    alignment = 1;
                }
                else if (pt.IsPrimitive && System.Runtime.InteropServices.Marshal.SizeOf(pt) == 1)
                {
                    //Byte/SByte类型切割为8位,会导致一个Byte只能读一个数
                    alignment = 8;
                }
                else
                {
                    alignment = 16;
                }
                // Bools can start on any bit, one-byte primitives start on a byte, and all other
                // types, arrays and strings included, start on a 16-bit word: from bit 81 a short
                // has mod 1 and moves to bit 96, which is byte 12.
                int mod = offset % alignment;
                if (mod > 0)
                {
                    offset += alignment - mod;
                }



                byte arrLen = 0;//数组/字符串长度
                byte strLen = 0;
                if (pt.IsArray)
                {
                    // The array element count comes from MaxLength; without that attribute it
                    // stays 0.
                    if (property.GetCustomAttributes(typeof(MaxLengthAttribute), true).FirstOrDefault() is MaxLengthAttribute ml)
                        arrLen = (byte)ml.Length;
                }
                else if (property.PropertyType == typeof(string))
                {
                    var v = property.GetCustomAttributes(typeof(StringLengthAttribute), true).FirstOrDefault() as StringLengthAttribute;
                    // A string property must carry StringLength; without it v is null and this
                    // line throws.
                    strLen = (byte)v!.MaximumLength;
                }
                var registFn = typeof(DataBlock).GetMethod(nameof(DataBlock.Regist));
                registFn = registFn.MakeGenericMethod(property.PropertyType);
                // Regist is called by reflection because the item's generic type comes from the
                // property at run time; the offset passed is in bits.
                PlcItem item = registFn.Invoke(Db, new object[] { this, Id, property.Name, offset, arrLen, strLen }) as PlcItem;
                // Dictionary.Add throws if two interfaces expose a property with the same name.
                Items.Add(property.Name, item);
                // The next field starts right after this one in bits; BytesCount runs from the
                // proxy's position to the end of this field, alignment padding included.
                offset += item.DataSizeOfBits;
                // With Position 10, a bool at bit 80 and a short at bits 96–111 leave offset at
                // 112, so BytesCount is (112+7)/8 − 10 = 4.
                BytesCount = (ushort)((offset + 7) / 8 - info.Position);

            }

        }

        /// <summary>
        /// 子类实现,数据变更事件
        /// </summary>
        protected abstract void DataChanged();

        private void Db_DbChanged(byte[] data)
        {
            // Treats data as the block's bytes starting at Db.Start, so this proxy's slice begins
            // Info.Position − Db.Start bytes in.
            int offset = Info.Position - Db.Start;
            byte[] temp = data.Skip(offset).Take(BytesCount).ToArray();
            if (!Data.SequenceEqual(temp))
            {
                Data = temp;
                DataChanged();
            }
        }

        public void AddEvent(string eventName, Delegate delgate)
        {
            throw new NotImplementedException();
        }

        public void RemoveEvent(string eventName, Delegate delgate)
        {
            throw new NotImplementedException();
        }

        public T CallReturn<T>(string methodName, params object[] args)
        {
            throw new NotImplementedException();
        }

        public void CallVoid(string methodName, params object[] args)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// PLC读取操作
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public T Get<T>(string propertyName)
        {
            // The name must be registered and T must match the property type exactly; otherwise
            // the lookup throws or the cast gives null. Each call reads from the block.
            var pif = Items[propertyName] as PlcItem<T>;
            var data = pif.Value;

            var channel = ThreadChannels.GetChannel();

            return data;
        }

        /// <summary>
        /// PLC设置操作
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        public void Set<T>(string propertyName, T value)
        {
            var pif = Items[propertyName] as PlcItem<T>;
            pif.Value = value;

            var channel = ThreadChannels.GetChannel();
        }

    }
}

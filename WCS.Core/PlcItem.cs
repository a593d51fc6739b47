/*
 * Describes one value at a fixed place in a PLC data block and works out how much space its type
 * takes. The constructor stores the layout fields, then derives the bit and byte sizes from the
 * type and the array and string lengths. Reads and writes of Value go straight to the abstract
 * getValue and setValue, which subclasses implement against the DataBlock.
 */
using System.ComponentModel.DataAnnotations;

namespace WCS.Core
{
    public abstract class PlcItem
    {
        /// <summary>
        /// 构造PLC属性,传入各类型参数
        /// </summary>
        /// <param name="id">数值Id</param>
        /// <param name="name">数值名称</param>
        /// <param name="db">数值数据块ID</param>
        /// <param name="type">数值类型</param>
        /// <param name="start">数值存储位置开始字节地址</param>
        /// <param name="arrLen">数值长度(针对数组和字符串时使用)</param>
        /// <param name="strLength">字符长度(针对字符串时使用)</param>
        public PlcItem(string id, string name, DataBlock db, Type type, int start, byte arrLen = 1, byte strLength = 0)
        {
            Id = id;
            Name = name;
            Db = db;
            this.DataType = type;
            Start = start;
            // ArrayLength and StringLength have to be set before the size calculation below,
            // because _getBitLen reads them.
            ArrayLength = arrLen;
            StringLength = strLength;
            // DataSize is whole bytes rounded up from the bit length.
            DataSize = GetTypeLen(DataType);
            DataSizeOfBits = _getBitLen(DataType);
        }

        int GetTypeLen(Type type)
        {
            // Rounds up to whole bytes: a bool array of length 10 gives 10 bits, mod 2, padded to
            // 16 bits, so 2 bytes.
            var bits = _getBitLen(type);
            int mod = bits % 8;
            if (mod > 0)
                bits += (8 - mod);
            return bits / 8;
        }

        /// <summary>
        /// Bit length by type: a bool is 1 bit, an enum uses its underlying type's size, a string
        /// takes 8 bits per StringLength character, an array multiplies its element size by
        /// ArrayLength, other list types count as 0, and the rest use Marshal.SizeOf, so an int
        /// gives 32 bits.
        /// </summary>
        int _getBitLen(Type type)
        {
            if (type.IsArray)
                return _getBitLen(type.GetElementType()) * ArrayLength;
            else if (type == typeof(bool))
                return 1;
            else if (type.IsEnum)
                return System.Runtime.InteropServices.Marshal.SizeOf(type.GetEnumUnderlyingType()) * 8;
            else if (type == typeof(string))
                return StringLength * 8;
            else
            {
                if (typeof(System.Collections.IList).IsAssignableFrom(type))
                    return 0;
                else
                    return System.Runtime.InteropServices.Marshal.SizeOf(type) * 8;
            }
        }

        /// <summary>
        /// 数据块
        /// </summary>
        protected DataBlock Db;

        /// <summary>
        /// 开始位置
        /// </summary>
        public int Start;

        /// <summary>
        /// 数据类型
        /// </summary>
        public Type DataType { get; private set; }

        /// <summary>
        /// 数据占用字节数
        /// </summary>
        public int DataSize { get; private set; }

        /// <summary>
        /// 数据需要的位数
        /// </summary>
        public int DataSizeOfBits { get; private set; }

        /// <summary>
        /// 数组长度
        /// </summary>
        public byte ArrayLength;
        /// <summary>
        /// 长度
        /// </summary>
        public byte StringLength;


        /// <summary>
        /// 数值Id
        /// </summary>
        public string Id;

        /// <summary>
        /// 数值名称
        /// </summary>
        public string Name;

        /// <summary>
        /// PLC地址
        /// </summary>
        public string IP;
        /// <summary>
        /// 数值数据块Id
        /// </summary>
        public ushort DB;

        /// <summary>
        /// 设置值(由子类重载)
        /// </summary>
        /// <param name="value"></param>
        protected abstract void setValue(object value);

        /// <summary>
        /// 读取值(由子类重载)
        /// </summary>
        /// <returns></returns>
        protected abstract object getValue();

        private object lastValue;
        /// <summary>
        /// Nothing is cached: each get does a new read and each set does a new write through the
        /// subclass.
        /// </summary>
        public object Value
        {
            get => getValue();
            set => setValue(value);
        }

        /// <summary>
        /// Arrays are compared element by element over obj1's length, calling Equals on each boxed
        /// element; other values use obj1.Equals.
        /// </summary>
        bool ValueEquals(object obj1, object obj2)
        {
            if (obj1.GetType().IsArray)
            {
                var arr1 = obj1 as Array;
                var arr2 = obj2 as Array;
                if (arr2 == null)
                {
                    return true;
                }
                else
                {
                    for (int j = 0; j < arr1.Length; j++)
                    {
                        if (!arr1.GetValue(j).Equals(arr2.GetValue(j)))
                            return false;

                    }
                    return true;
                }
            }
            else
            {
                return obj1.Equals(obj2);
            }
        }

    }
}

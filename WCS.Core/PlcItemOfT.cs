namespace WCS.Core
{

    /// <summary>
    /// 强类型Item
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class PlcItem<T> : PlcItem
    {

        /// <summary>
        /// 构造PLC属性,传入各类型参数
        /// </summary>
        /// <param name="id">数值Id</param>
        /// <param name="name">数值名称</param>
        /// <param name="db">数值数据块ID</param>
        /// <param name="start">数值存储位置开始字节地址</param>
        /// <param name="arrLen">数值长度(针对数组和字符串时使用)</param>
        /// <param name="strLen">字符长度(针对字符串时使用)</param>
        public PlcItem(string id, string name, DataBlock db, int start, byte arrLen = 1, byte strLen = 0)
          : base(id, name, db, typeof(T), start, arrLen, strLen)
        {
        }

        /// <summary>
        /// 数值
        /// </summary>
        public new T Value
        {
            // Each get is a live read from the data block.
            get => (T)base.Value;
            set => base.Value = value;
        }

        /// <summary>
        /// 设置值
        /// </summary>
        /// <param name="value"></param>
        protected override void setValue(object value)
        {
            // Write is tried up to four times in total, 100 ms apart; the fourth failure is
            // rethrown to the caller.
            for (int i = 0; ; i++)
            {
                try
                {
                    Db.Write<T>(Start, (T)value, StringLength, ArrayLength);
                    return;
                }
                catch
                {
                    if (i >= 3)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 读取值
        /// </summary>
        /// <returns></returns>
        protected override object getValue()
        {
            // Reads are not retried, unlike writes.
            return Db.Read<T>(Start, StringLength, ArrayLength);
        }
    }
}

namespace WCS.Entity
{
    /// <summary>
    /// 设备位置信息
    /// </summary>
    public class LocInfo
    {
        /// <summary>
        /// Parameterless constructor lets serializers and mappers create an empty location; all
        /// four coordinates then stay zero until set.
        /// </summary>
        public LocInfo()
        {

        }

        /// <summary>
        /// Arguments go in the order line, column, layer, depth, matching the property order below.
        /// </summary>
        public LocInfo(short line, short col, short layer, short depth)
        {
            this.Line = line;
            this.Col = col;
            this.Layer = layer;
            this.Depth = depth;
        }

        /// <summary>
        /// 巷道
        /// </summary>
        public short Line { get; set; }

        /// <summary>
        /// 列
        /// </summary>
        public short Col { get; set; }
        /// <summary>
        /// 层
        /// </summary>
        public short Layer { get; set; }
        /// <summary>
        /// 排
        /// </summary>
        public short Depth { get; set; }
    }
}

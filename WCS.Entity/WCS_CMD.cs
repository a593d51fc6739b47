namespace WCS.Entity
{
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// 命令
    /// </summary>
    public class WCS_CMD : OBJ
    {
        /// <summary>
        /// 设备编号
        /// </summary>
        [StringLength(20)]
        public string DEVICE_CODE { get; set; }

        /// <summary>
        /// 通讯协议
        /// </summary>
        [StringLength(256)]
        public string PROTOCOL { get; set; }
        /// <summary>
        /// 属性
        /// </summary>
        [StringLength(32)]
        public string PROPERTY { get; set; }
        /// <summary>
        /// 值
        /// </summary>
        [StringLength(512)]
        public string VALUE { get; set; }
        /// <summary>
        /// 编辑时所用的WCS版本
        /// </summary>
        public int WCSVERSION { get; set; }
    }

}

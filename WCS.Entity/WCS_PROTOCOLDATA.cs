using System;
using System.ComponentModel.DataAnnotations;

namespace WCS.Entity
{
    /// <summary>
    /// 设备状态协议数据
    /// </summary>
    public abstract class WCS_PROTOCOLDATA : OBJ
    {
        /// <summary>
        /// 状态协议所属的设备
        /// </summary>
        [Display(Name = "设备")]
        public WCS_DEVICE DEVICE { get; set; }
        /// <summary>
        /// 帧日期时间
        /// </summary>
        public DateTime FRAME { get; set; }
        /// <summary>
        /// 当前数据
        /// </summary>
        [Display(Name = "当前数据")]
        public bool ISLAST { get; set; }
        /// <summary>
        /// 编辑时所用的WCS版本
        /// </summary>
        public int WCSVERSION { get; set; }
    }
}

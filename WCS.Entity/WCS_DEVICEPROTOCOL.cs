using System.ComponentModel.DataAnnotations;

namespace WCS.Entity
{
    /// <summary>
    /// 设备对应的数据块,并描述该设备位于数据块的起始位置
    /// </summary>
    public class WCS_DEVICEPROTOCOL:OBJ
    {
        /// <summary>
        /// 设备
        /// </summary>
        [Display(Name = "设备")]
        [Required]
        public WCS_DEVICE DEVICE { get; set; }
        /// <summary>
        /// 数据块
        /// </summary>
        [Display(Name = "DB块")]
        [Required]
        public WCS_DATABLOCK DB { get; set; }
        /// <summary>
        /// 该设备的状态数据在数据块中的起始位置
        /// </summary>
        [Display(Name = "起始位置")]
        public short POSITION { get; set; }
    }
}

/*
 * Device entity keyed by its CODE string. It does not derive from OBJ and declares its own
 * enabled, update-time, update-user and row-version columns. It holds the device's protocol
 * bindings, the routes leaving it and the paths starting at it; all three lists start empty, not
 * null. WCS_ROUTE and WCS_PATH each reference WCS_DEVICE twice, so InverseProperty pairs ROUTES
 * with WCS_ROUTE.DEVICE and PATHS with WCS_PATH.START; without it the relationships would be
 * ambiguous.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WCS.Entity
{
    /// <summary>
    /// 设备
    /// </summary>
    public class WCS_DEVICE
    {
        #region Property
        /// <summary>
        /// 编号
        /// </summary>
        [Key]
        [Required]
        [Display(Name = "设备编号")]
        [StringLength(50)]
        public string CODE { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        [Display(Name = "设备名称")]
        [StringLength(50)]
        [Required]
        public string NAME { get; set; }
        /// <summary>
        /// 可用			
        /// </summary>
        [Display(Name = "可用")]
        public bool ENABLED { get; set; } = true;
        /// <summary>
        /// 更新时间
        /// </summary>
        [Display(Name = "更新时间")]
        public System.DateTime UPDATETIME { get; set; } = System.DateTime.Now;
        /// <summary>
        /// 更新者
        /// </summary>
        [MaxLength(50)]
        [Required]
        [Display(Name = "更新者")]
        public string UPDATEUSER { get; set; }
        /// <summary>
        /// 版本
        /// </summary>
        [Timestamp]
        [Display(Name = "版本")]
        public byte[] VER { get; set; }
        /// <summary>
        /// 设备的通讯协议
        /// </summary>
        public List<WCS_DEVICEPROTOCOL> PROTOCOLS { get; set; } = new List<WCS_DEVICEPROTOCOL>();
        /// <summary>
        /// 路由
        /// </summary>
        [InverseProperty("DEVICE")]
        public List<WCS_ROUTE> ROUTES { get; set; } = new List<WCS_ROUTE>();
        /// <summary>
        /// 路径起始点
        /// </summary>
        [InverseProperty("START")]
        public List<WCS_PATH> PATHS { get; set; } = new List<WCS_PATH>();
        #endregion

        #region Method
        /// <summary>
        /// Returns the device code, so lists and string formatting show CODE; the result is null
        /// when CODE is unset.
        /// </summary>
        public override string ToString()
        {
            return this.CODE;
        }
        #endregion
    }
}

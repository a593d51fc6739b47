using System.ComponentModel.DataAnnotations;

namespace WCS.Entity
{
    /// <summary>
    /// 路由配置,表示CURRENT设备的下一个可到达设备
    /// </summary>
    public class WCS_ROUTE : OBJ
    {
        /// <summary>
        /// 当前设备
        /// </summary>
        [Required]
        public WCS_DEVICE DEVICE { get; set; }
        /// <summary>
        /// 下一设备
        /// </summary>
        [Required]
        public WCS_DEVICE NEXT { get; set; }
    }
}

/*
 * Entity marking one device on the path from START to END where the material flow changes,
 * together with the devices before and after it. START, END and DEVICE are required; PREV and NEXT
 * may be left null.
 */
namespace WCS.Entity
{
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// 改变物料流之的设备，并保存前后可达的设备
    /// </summary>
    public class WCS_PATHPOINT:OBJ
    {
        [Display(Name = "起点")]
        [Required]
        public WCS_DEVICE START { get; set; }
        [Display(Name = "终点")]
        [Required]
        public WCS_DEVICE END { get; set; }
        [Display(Name = "路径点")]
        [Required]
        public WCS_DEVICE DEVICE { get; set; }
        /// <summary>
        /// 上一点
        /// </summary>
        [Display(Name = "前路径点")]
        public WCS_DEVICE PREV { get; set; }
        /// <summary>
        /// 下一点
        /// </summary>
        [Display(Name = "后路径点")]
        public WCS_DEVICE NEXT { get; set; }
    }
}

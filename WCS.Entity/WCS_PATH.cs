namespace WCS.Entity
{
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// 起始点到目标点的路径
    /// </summary>
    public class WCS_PATH : OBJ
    {
        /// <summary>
        /// 起始点
        /// </summary>
        [Display(Name = "起点")]
        [Required]
        public WCS_DEVICE START { get; set; }
        /// <summary>
        /// 目标点
        /// </summary>
        [Display(Name = "终点")]
        [Required]
        public WCS_DEVICE END { get; set; }
        /// <summary>
        /// 该路径到达目标点需要经过的路径点
        /// </summary>
        [Display(Name = "路径")]
        [Required]
        public string PATH { get; set; }
    }
}

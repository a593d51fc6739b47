namespace WCS.Entity
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// PLC
    /// </summary>
    public class WCS_PLC : OBJ
    {
        /// <summary>
        /// 主键
        /// </summary>
        [NotMapped]
        public override int ID { get; set; }
        /// <summary>
        /// 编号
        /// </summary>
        [Key]
        [Display(Name = "编号")]
        [MaxLength(20)]
        public string CODE { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        [Display(Name = "名称")]
        [MaxLength(20)]
        public string NAME { get; set; }
        /// <summary>
        /// IP
        /// </summary>
        [Display(Name = "IP")]
        [MaxLength(20)]
        public string IP { get; set; }
        /// <summary>
        /// 端口
        /// </summary>
        [Display(Name = "端口")]
        public int PORT { get; set; } = 102;
        /// <summary>
        /// 插槽号
        /// </summary>
        [Display(Name = "插槽号")]
        public int SLOT { get; set; }
        /// <summary>
        /// 机架号
        /// </summary>
        [Display(Name = "机架号")]
        public int RACK { get; set; }
        /// <summary>
        /// 厂商
        /// </summary>
        [Display(Name = "厂商")]
        public PLCType TYPE { get; set; }
        /// <summary>
        /// 型号
        /// </summary>
        [Display(Name = "型号")]
        [StringLength(10)]
        public string MODEL { get; set; }
    }
    /// <summary>
    /// PLC类型
    /// </summary>
    public enum PLCType
    {
        /// <summary>
        /// 西门子
        /// </summary>
        西门子 = 1,
        /// <summary>
        /// 三菱
        /// </summary>
        三菱 = 2,
        /// <summary>
        /// AB
        /// </summary>
        AB = 3,
        /// <summary>
        /// 欧姆龙
        /// </summary>
        欧姆龙 = 4
    }
}

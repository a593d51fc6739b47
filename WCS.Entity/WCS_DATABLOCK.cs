using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WCS.Entity
{
    /// <summary>
    /// DB数据块
    /// </summary>
    public class WCS_DATABLOCK : OBJ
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
        /// PLC
        /// </summary>
        [Display(Name = "PLC")]
        public WCS_PLC PLC { get; set; }
        /// <summary>
        /// DB块编号
        /// </summary>
        [Display(Name = "编号")]
        public int NO { get; set; }
        /// <summary>
        /// DB块总长度
        /// </summary>
        [Display(Name = "总长度")]
        public int LENGTH { get; set; }
        /// <summary>
        /// 结构体长度
        /// </summary>
        [Display(Name = "结构体长度")]
        public int DATALENGTH { get; set; }
        /// <summary>
        /// 保存数据结构的结构体类型
        /// </summary>
        [Display(Name = "协议类型")]
        [StringLength(200)]
        [Required]
        public string PROTOCOL { get; set; }
        /// <summary>
        /// 不更新
        /// </summary>
        public bool NOUPDATE { get; set; }
        /// <summary>
        /// 获得数据结构类型
        /// </summary>
        /// <returns></returns>
        public Type GetProtocolType()
        {
            // Needs an assembly-qualified name unless the type is in the calling or core assembly;
            // otherwise this returns null, so callers must check.
            return Type.GetType(this.PROTOCOL);
        }
    }
}

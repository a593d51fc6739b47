/*
 * Entity recording an exception message with the time it first occurred and how many times it has
 * occurred, on top of the common OBJ columns.
 */
namespace WCS.Entity
{
    using System;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// WCS异常信息记录
    /// </summary>
    public class WCS_EXCEPTION : OBJ
    {
        [Display(Name = "异常信息")]
        [StringLength(1000)]
        public string MSG { get; set; }
        [Display(Name = "开始时间")]
        public DateTime STARTTIME { get; set; }
        [Display(Name = "发生次数")]
        public int TIMES { get; set; }
    }
}

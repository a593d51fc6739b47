/*
 * Abstract base for the database-mapped entities. It supplies an identity key, an enabled flag,
 * update time and user, and a row-version timestamp, plus a reflection-based copy into another OBJ
 * type.
 */
namespace WCS.Entity

{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Xml.Serialization;

    [Serializable]
    public abstract class OBJ
    {
        [Display(Name = "主键", Order =0)]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Key]
        [Column(Order = 0)]
        public virtual int ID { get; set; }
        [Display(Name = "可用")]
        public bool ENABLED { get; set; } = true;
        [Display(Name = "更新时间")]
        public DateTime UPDATETIME { get; set; } = DateTime.Now;
        [MaxLength(50)]
        [Required]
        [Display(Name = "更新者")]
        public string UPDATEUSER { get; set; }
        [Timestamp]
        [Display(Name = "版本")]
        public byte[] VER { get; set; }
        /// <summary>
        /// Creates a T through its parameterless constructor and sets each same-named property of T
        /// from every public property of this object's runtime type. T must declare each of those
        /// names with a setter. Reference values such as VER end up shared, not cloned.
        /// </summary>
        public T Copy<T>() where T : OBJ
        {
            T t = Activator.CreateInstance<T>();
            foreach (var pi in this.GetType().GetProperties())
            {
                object value = pi.GetValue(this);
                typeof(T).GetProperty(pi.Name).SetValue(t, value);
            }
            return t;
        }
    }
}

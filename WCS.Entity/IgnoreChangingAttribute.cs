using System;

namespace WCS.Entity
{
    /// <summary>
    /// 属性的修改在存再时不会发生变化
    /// 但是修改时间戳会发生变化
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreChangingAttribute:Attribute
    {
        /// <summary>
        /// 忽略的值范围
        /// </summary>
        public long IgnoreValueRange { get; set; }
    }
}

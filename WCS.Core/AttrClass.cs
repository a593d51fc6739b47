/*
 * Declares two attributes carrying type metadata: BelongToAttribute records a world type, and
 * OrderAttribute records an OrderType together with a system type.
 */
using System;

namespace WCS.Core
{
    public class BelongToAttribute : Attribute
    {
        public BelongToAttribute(Type worldType)
        {
            WorldType = worldType;
        }

        public Type WorldType { get; set; }
    }

    public class OrderAttribute : Attribute
    {
        public OrderAttribute(OrderType order, Type sysType)
        {
            Order = order;
            SystemType = sysType;
        }

        public OrderType Order { get; set; }

        public Type SystemType { get; set; }
    }
}

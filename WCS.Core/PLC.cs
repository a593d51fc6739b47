/*
 * Wraps a PLCInfo and gets its IPLCAccessor from Configs.PLCAccessorCreater when it is built, so
 * that creator must be assigned before any PLC is created or the constructor throws.
 */
using System;

namespace WCS.Core
{
    /// <summary>
    /// PLC
    /// </summary>
    public class PLC : EntityEx<PLCInfo>
    {

        /// <summary>
        /// PLC
        /// </summary>
        public PLC(PLCInfo ent) : base(ent)
        {
            if (Configs.PLCAccessorCreater != null)
            {
                Accessor = Configs.PLCAccessorCreater.Create(ent);
            }
            else
                throw new Exception("Configs.PLCAccessorCreater未赋值");
        }

        /// <summary>
        /// 访问器
        /// </summary>
        public IPLCAccessor Accessor { get; private set; }

    }
}

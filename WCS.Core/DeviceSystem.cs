/*
 * Builds one entity for each device that has every required protocol and passes the subclass's
 * Select filter. The protocol types are the generic arguments of the nearest generic type in T's
 * chain, which is T itself when T is generic. Each entity is created by reflection from the device
 * and this system's World.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WCS.Core
{
    /// <summary>
    /// 设备列表系统
    /// </summary>
    public abstract class DeviceSystem<T> : SystemBase<T> where T : EntityEx<Device>
    {
        /// <summary>
        /// 是否选择
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public abstract bool Select(Device dev);


        /// <summary>
        /// 创建链接的系統
        /// </summary>
        /// <returns></returns>
        public override List<T> Create()
        {

            // Create runs from the SystemBase<T> constructor, after World is set but before any
            // derived constructor body runs, so Select cannot use state that body sets.
            var type = typeof(T);
            while (true)
            {
                if (type.IsGenericType)
                    break;
                type = type.BaseType;
            }

            var types = type.GetGenericArguments();

            return Device.All
                .Where(v => types.All(d => v.HasProtocol(d)))
                .Where(v=>Select(v))
                 .Select(v => Activator.CreateInstance(typeof(T), new object[] { v,this.World }))
                  .OfType<T>()
                 .ToList();
        }

        protected DeviceSystem()
        {
        }
    }
}

/*
 * Base class for systems: each system finds its World from its BelongToAttribute when built, and
 * supplies GetObjects and a per-cycle Update.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WCS.Core
{
    /// <summary>
    /// 系统基类
    /// </summary>
    public abstract class SystemBase : DescriptionClass
    {
        /// <summary>
        /// 当前世界
        /// </summary>
        public World World { get; private set; }
        /// <summary>
        /// 系统基类
        /// </summary>
        public SystemBase()
        {
            var at = GetType().GetCustomAttribute<BelongToAttribute>();
            if (at != null)
            {
                var wt = at.WorldType;
                // Matches each registered world's exact runtime type. First throws when nothing
                // matches, so worlds must exist before their systems are built; without the
                // attribute, World stays null.
                World = World.Worlds.Where(v => v.GetType() == wt).First();
            }
        }

        /// <summary>
        /// 输出需要执行的对象
        /// </summary>
        /// <returns></returns>
        public abstract List<object> GetObjects();

        /// <summary>
        /// 每个循环的操作
        /// </summary>
        public abstract void Update(List<WorkTimes> list);
    }
}

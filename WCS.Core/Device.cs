/*
 * Keeps a process-wide registry of devices by code, each carrying protocol placements and string
 * flags. A device maps protocol types to ProtocolInfo. On the first request per World, Protocol
 * builds the proxy object through Generator and Configs.ProtocolProxyBaseType, and it returns the
 * cached object afterwards. Named flag lists give targets, sources, the parent and stored enum
 * flag sets. The generic Device classes bind up to six protocol objects from one device and world
 * when they are constructed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace WCS.Core
{
    public class Device
    {

        /// <summary>
        /// Filled by the constructor; Find and All read it, and Targets indexes it directly.
        /// </summary>
        static ConcurrentDictionary<string, Device> all = new ConcurrentDictionary<string, Device>();

        public static IEnumerable<Device> All => all.Values;
        /// <summary>
        /// Throws rather than returning null for an unknown code.
        /// </summary>
        public static Device Find(string code)
        {
            if (all.TryGetValue(code, out var d))
                return d;
            else
                throw new Exception("未找到设备" + code);
        }

        public string Code { get; set; } = "";

        /// <summary>
        /// Keyed by AssemblyQualifiedName, so the same type name from a different assembly or
        /// version counts as a different protocol.
        /// </summary>
        public Dictionary<string, ProtocolInfo> Protocols { get; private set; } = new Dictionary<string, ProtocolInfo>();

        /// <summary>
        /// Protocol objects cached first per World and then per protocol type, so each world gets
        /// its own instance.
        /// </summary>
        private ConcurrentDictionary<World, ConcurrentDictionary<Type, object>> ProtocolObjsOfWorld = new ConcurrentDictionary<World, ConcurrentDictionary<Type, object>>();

        /// <summary>
        /// 标记，有时候实体设备可能有不同的类型
        /// 比如堆垛机，入库输送机、出库输送机，同样一台输送机可能既做入库有做出库
        /// key为flag集合的名称
        /// </summary>
        public Dictionary<string, List<string>> Flags { get; private set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Construction registers the device; a second device with the same code throws and is not
        /// registered.
        /// </summary>
        public Device(string code)
        {
            if (all.ContainsKey(code))
                throw new Exception(code + "设备号重复");

            Code = code;
            all[code] = this;
        }

        /// <summary>
        /// Creates the inner cache for a world on first use.
        /// </summary>
        ConcurrentDictionary<Type, object> ProtocolObjs(World world)
        {
            if (!ProtocolObjsOfWorld.TryGetValue(world, out var v))
            {
                v = new ConcurrentDictionary<Type, object>();
                ProtocolObjsOfWorld[world] = v;
            }
            return v;
        }

        public void AddProtocol(Type type, ProtocolInfo info)
        {
            // Each protocol type can be added once per device; adding it again throws.
            if (!Protocols.TryAdd(type.AssemblyQualifiedName, info))
                throw new Exception(Code + "重复添加协议" + type.Name);
        }

        public void AddProtocol<T>(ProtocolInfo info)
        {
            AddProtocol(typeof(T), info);
        }

        public bool HasProtocol(Type type)
        {
            return Protocols.ContainsKey(type.AssemblyQualifiedName);
        }

        public bool HasProtocol<T>()
        {
            return HasProtocol(typeof(T));
        }

        public T Protocol<T>(World world)
        {
            return (T)Protocol(typeof(T), world);
        }

        public object Protocol(Type protocolType, World world)
        {
            if (!HasProtocol(protocolType))
                throw new Exception(Code + "不包含协议:" + protocolType.Name);

            // The object is created only on the first request for this world and type. Generator
            // is closed over the protocol type and Configs.ProtocolProxyBaseType, which must be
            // set beforehand, and its static Create receives a single argument: an object array
            // holding the device, its ProtocolInfo, the type and the world.
            if (!ProtocolObjs(world).ContainsKey(protocolType))
            {
                var generType = typeof(Generator<,>);
                generType = generType.MakeGenericType(protocolType, Configs.ProtocolProxyBaseType);

                var toInvoke = generType.GetMethod("Create", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                var info = Protocols[protocolType.AssemblyQualifiedName];
                var obj = toInvoke.Invoke(null, new object[] { new object[] { this, info, protocolType, world } });

                ProtocolObjs(world)[protocolType] = obj;
            }

            return ProtocolObjs(world)[protocolType];
        }

        public override string ToString()
        {
            return Code;
        }

        [JsonIgnore]
        public IEnumerable<Device> Targets => GetFlags("Target").Select(v => all[v]).ToList();

        [JsonIgnore]
        public IEnumerable<Device> Sources => All.Where(v => v.GetFlags("Target").Contains(this.Code)).ToArray();

        /// <summary>
        /// Throws on the first code already present; codes before it in the same call stay added.
        /// </summary>
        public void AddTarget(params string[] codes)
        {
            foreach (var code in codes)
            {
                if (HasFlag("Target", code))
                    throw new Exception(Code + "已经存在目的地:" + code);

                AddFlag("Target", code);
            }
        }

        [JsonIgnore]
        public Device Parent
        {
            // Stored as a single Parent flag; with no flag the getter returns null, while a code
            // missing from the registry makes Find throw.
            get
            {
                var v = GetFlag("Parent");
                if (string.IsNullOrEmpty(v))
                    return null;
                return Device.Find(v);
            }
            set
            {
                // SetFlag replaces any previous parent.
                SetFlag("Parent", value.Code);
            }
        }


        /// <summary>
        /// Appends without checking for duplicates; AddTarget checks with HasFlag before calling
        /// it.
        /// </summary>
        public void AddFlag(string key, string flag)
        {
            if (!Flags.ContainsKey(key))
                Flags[key] = new List<string>();

            Flags[key].Add(flag);
        }

        /// <summary>
        /// Replaces the whole list with one value.
        /// </summary>
        public void SetFlag(string key, string flag)
        {
            Flags[key] = new List<string>() { flag };
        }

        /// <summary>
        /// Returns the stored list itself when the key exists, and a new empty list otherwise.
        /// </summary>
        public IEnumerable<string> GetFlags(string key)
        {
            if (!Flags.ContainsKey(key))
                return new List<string>();

            return Flags[key];
        }

        /// <summary>
        /// Returns the first value, or null, for single-valued keys such as Parent.
        /// </summary>
        public string GetFlag(string key)
        {
            return GetFlags(key).FirstOrDefault();
        }

        public bool HasFlag(string key, string flag)
        {
            if (!Flags.ContainsKey(key))
                return false;

            return Flags[key].Contains(flag);
        }


        /// <summary>
        /// Adds to the Globals key, which keeps every flag added here.
        /// </summary>
        public void AddFlag(string flag)
        {
            AddFlag("Globals", flag);
        }

        public bool HasFlag(string flag)
        {
            return HasFlag("Globals", flag);
        }

        /// <summary>
        /// Keeps an enum flag set as one string under the enum type's AssemblyQualifiedName and
        /// merges with any stored value through a dynamic bitwise OR. Example with a [Flags] enum:
        /// stored "A" plus B stores "A, B", which Enum.Parse reads back.
        /// </summary>
        public void AddFlag<T>(T flag) where T : struct, Enum
        {
            var type = typeof(T).AssemblyQualifiedName;
            if (Flags.ContainsKey(type))
            {
                dynamic v = Enum.Parse<T>(Flags[type].First());

                v |= flag;
                var str = v.ToString();

                SetFlag(type, str);
            }
            else
            {
                var str = flag.ToString();
                SetFlag(type, str);
            }
        }

        /// <summary>
        /// A missing key means false; otherwise the stored string is parsed and tested with
        /// Enum.HasFlag.
        /// </summary>
        public bool HasFlag<T>(T flag) where T : struct, Enum
        {
            var type = typeof(T).AssemblyQualifiedName;
            if (!Flags.ContainsKey(type))
                return false;
            else
            {
                var v = Enum.Parse<T>(Flags[type].First());
                return v.HasFlag(flag);
            }
        }
    }

    /// <summary>
    /// Resolves the device's protocol object of type T for one world at construction; each larger
    /// generic arity adds one more.
    /// </summary>
    public class Device<T> : EntityEx<Device>
    {
        public T Data { get; set; }

        public Device(Device device, World world) : base(device)
        {
            Data = device.Protocol<T>(world);
        }

        public override string ToString()
        {
            return Entity.Code;
        }
    }

    public class Device<T, T2> : Device<T>
    {
        public T2 Data2 { get; set; }

        /// <summary>
        /// Base constructors run first, so protocols resolve in order T, T2 and so on, and any type
        /// the device lacks throws.
        /// </summary>
        public Device(Device device, World world) : base(device, world)
        {
            Data2 = device.Protocol<T2>(world);
        }
    }

    public class Device<T, T2, T3> : Device<T, T2>
    {
        public T3 Data3 { get; set; }

        public Device(Device device, World world) : base(device, world)
        {
            Data3 = device.Protocol<T3>(world);
        }
    }

    public class Device<T, T2, T3, T4> : Device<T, T2, T3>
    {
        public T4 Data4 { get; set; }

        public Device(Device device, World world) : base(device, world)
        {
            Data4 = device.Protocol<T4>(world);
        }
    }

    public class Device<T, T2, T3, T4, T5> : Device<T, T2, T3, T4>
    {
        public T5 Data5 { get; set; }

        public Device(Device device, World world) : base(device, world)
        {
            Data5 = device.Protocol<T5>(world);
        }
    }

    public class Device<T, T2, T3, T4, T5, T6> : Device<T, T2, T3, T4, T5>
    {
        public T6 Data6 { get; set; }

        public Device(Device device, World world) : base(device, world)
        {
            Data6 = device.Protocol<T6>(world);
        }
    }
}

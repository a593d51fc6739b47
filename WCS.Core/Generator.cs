/*
 * Builds at run time a class that derives from TBase and implements interface T, turning every
 * interface member into a call to a fixed set of TBase methods found by name. Methods go to
 * CallReturn<R>(name, args) or CallVoid(name, args), plain properties to Get<R>(name) and
 * Set<V>(name, value), indexers to GetItem<R>(args) and SetItem(args), and events to AddEvent or
 * RemoveEvent(name, handler). The static constructor does this once for each pair of type
 * arguments, and Create then instantiates the result through a constructor copied from TBase.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace WCS.Core
{
    public static class Generator<T, TBase> where TBase : IProtocolProxy
    {
        /// <summary>
        /// tb is the builder used by every Init and Generate step; Type holds the finished type and
        /// is read by Create and GetGenerateType.
        /// </summary>
        static TypeBuilder tb;
        static Type Type;
        /// <summary>
        /// FamANDAssem (2) combined with Family (4) gives 6, the Public access level. Together with
        /// Final, Virtual and NewSlot, each generated member is a sealed virtual in a new slot, the
        /// form an interface implementation takes.
        /// </summary>
        const MethodAttributes METHOD_ATTRIBUTES = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot;

        static Generator()
        {
            if (!typeof(T).IsInterface) throw new Exception("T必须是interface");
            if (!typeof(TBase).IsClass) throw new Exception("TBase必须是class");

            AssemblyName aName = new AssemblyName();
            aName.Name = typeof(T).Name + "_Generate";
            AssemblyBuilder ab = AssemblyBuilder.DefineDynamicAssembly(aName, AssemblyBuilderAccess.RunAndCollect);
            ModuleBuilder mb = ab.DefineDynamicModule("Main");
            tb = mb.DefineType(typeof(T).Name + "_Generate", TypeAttributes.Public, typeof(TBase), new[] { typeof(T) });
            // Every member has to be defined on tb before CreateTypeInfo bakes the type below.
            InitConstructors();
            InitMethods();
            InitProperties();
            InitEvents();
            try
            {
                // If baking throws, the exception is dropped and Type stays null. GetGenerateType
                // then returns null, and Create passes null to Activator.CreateInstance.
                Type = tb.CreateTypeInfo().AsType();
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Copies each public constructor of TBase with the same parameter types. The body loads
        /// this and every argument in order, then calls the base constructor, so Create's arguments
        /// must match one of these.
        /// </summary>
        static void InitConstructors()
        {
            foreach (var ctor in typeof(TBase).GetConstructors())
            {
                Type[] paramTypes = ctor.GetParameters().Select(v => v.ParameterType).ToArray();
                var ctorBuilder = tb.DefineConstructor(ctor.Attributes, CallingConventions.Standard, paramTypes);

                for (int i = 0; i < paramTypes.Length; i++)
                    ctorBuilder.DefineParameter(i + 1, ParameterAttributes.In, "p" + i);
                var il = ctorBuilder.GetILGenerator();

                il.Emit(OpCodes.Ldarg_0);
                for (int i = 0; i < paramTypes.Length; i++)
                    il.Emit(OpCodes.Ldarg, i + 1);

                il.Emit(OpCodes.Call, ctor);
                il.Emit(OpCodes.Ret);
            }
        }
        static void InitMethods()
        {
            var methods = GetInterfaces().SelectMany(v => v.GetMethods()).ToArray();
            // Property getters and setters and event add/remove methods have special names and are
            // skipped here, because InitProperties and InitEvents generate them.
            methods = methods.Where(v => !v.IsSpecialName).ToArray();
            foreach (var m in methods)
            {
                GenerateMethod(m);
            }
        }

        static void InitProperties()
        {

            var properties = GetMembers().OfType<PropertyInfo>();
            foreach (var pro in properties)
            {
                // A property that TBase already declares by name, public or not, gets no generated
                // accessors and is left to the base class.
                if (typeof(TBase).GetProperty(pro.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null)
                {

                    continue;
                }
                var indexParams = pro.GetIndexParameters().Select(v => v.ParameterType).ToArray();
                PropertyBuilder defPro = tb.DefineProperty(pro.Name, pro.Attributes, pro.PropertyType, indexParams);

                if (pro.CanRead)
                {
                    // A property with index parameters is an indexer and goes through
                    // GenerateIndexer, which passes its arguments as an array rather than a name.
                    if (indexParams.Length > 0)
                    {
                        MethodBuilder mb = GenerateIndexer(pro.GetGetMethod());
                        defPro.SetGetMethod(mb);
                    }
                    else
                    {
                        MethodBuilder mb = GenerateProperty(pro.GetGetMethod());
                        defPro.SetGetMethod(mb);
                    }
                }
                if (pro.CanWrite)
                {
                    if (indexParams.Length > 0)
                    {
                        MethodBuilder mb = GenerateIndexer(pro.GetSetMethod());
                        defPro.SetSetMethod(mb);
                    }
                    else
                    {
                        MethodBuilder mb = GenerateProperty(pro.GetSetMethod());
                        defPro.SetSetMethod(mb);
                    }
                }
            }
        }
        public static T Create(params object[] args)
        {
            return (T)Activator.CreateInstance(Type, args);
        }
        static void InitEvents()
        {
            var evts = GetInterfaces().SelectMany(v => v.GetEvents());
            foreach (var evt in evts)
            {
                EventBuilder evtb = tb.DefineEvent(evt.Name, evt.Attributes, evt.EventHandlerType);
                MethodBuilder add = GenerateEventAccessor(evt, evt.GetAddMethod());
                evtb.SetAddOnMethod(add);
                MethodBuilder remove = GenerateEventAccessor(evt, evt.GetRemoveMethod());
                evtb.SetRemoveOnMethod(remove);
            }
        }
        /// <summary>
        /// Emits code that loads this, the method name, and a new object[] filled with each
        /// argument boxed, then calls CallReturn&lt;ReturnType&gt; or CallVoid. For a method
        /// Move(int x, string y), the base receives ("Move", [x, y]). Box leaves reference-type
        /// arguments as they are.
        /// </summary>
        static MethodBuilder GenerateMethod(MethodInfo m)
        {
            Type[] mTypes = m.GetParameters().Select(v => v.ParameterType).ToArray();
            MethodBuilder mb = tb.DefineMethod(m.Name, METHOD_ATTRIBUTES, CallingConventions.Standard, m.ReturnType, mTypes);
            var il = mb.GetILGenerator();

            il.DeclareLocal(typeof(object[]));

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldstr, m.Name);
            il.Emit(OpCodes.Ldc_I4_S, mTypes.Length);
            il.Emit(OpCodes.Newarr, typeof(object));     // new object[
            il.Emit(OpCodes.Stloc_0);

            for (int i = 0; i < mTypes.Length; i++)
            {
                il.Emit(OpCodes.Ldloc_0);
                il.Emit(OpCodes.Ldc_I4_S, (sbyte)i);
                il.Emit(OpCodes.Ldarg_S, 1 + i);
                il.Emit(OpCodes.Box, mTypes[i]);
                il.Emit(OpCodes.Stelem_Ref); //  arr[i] = $1[i]
            }

            il.Emit(OpCodes.Ldloc_0);

            if (m.ReturnType != typeof(void))
            {
                // CallReturn must be a generic method on TBase with a single type parameter; it is
                // closed over this method's return type.
                MethodInfo call = typeof(TBase).GetMethod("CallReturn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                call = call.MakeGenericMethod(m.ReturnType);

                il.Emit(OpCodes.Call, call);

                // The result is stored in local 1, after the argument array in local 0, and loaded
                // back as the return value.
                var result = il.DeclareLocal(m.ReturnType);
                il.Emit(OpCodes.Stloc_1, result);
                il.Emit(OpCodes.Ldloc_1, result);
            }
            else
            {
                MethodInfo call = typeof(TBase).GetMethod("CallVoid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                il.Emit(OpCodes.Call, call);
            }

            il.Emit(OpCodes.Ret);
            return mb;
        }

        static MethodBuilder GenerateProperty(MethodInfo m)
        {
            Type[] mTypes = m.GetParameters().Select(v => v.ParameterType).ToArray();
            MethodBuilder mb = tb.DefineMethod(m.Name, METHOD_ATTRIBUTES, CallingConventions.Standard, m.ReturnType, mTypes);
            var il = mb.GetILGenerator();

            // this.Get<string>("abc");
            il.Emit(OpCodes.Ldarg_0);
            // Strips the accessor prefix so that get_Speed and set_Speed both pass "Speed" as the
            // name.
            il.Emit(OpCodes.Ldstr, m.Name.Replace("set_", "").Replace("get_", "")); //Name

            if (m.Name.StartsWith("set_"))
            {
                il.Emit(OpCodes.Ldarg_1); //value

                MethodInfo call = typeof(TBase).GetMethod("Set", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // A setter has exactly one parameter, the value, so mTypes closes Set over the
                // property type.
                call = call.MakeGenericMethod(mTypes);

                il.Emit(OpCodes.Call, call);
            }
            else
            {
                MethodInfo call = typeof(TBase).GetMethod("Get", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                call = call.MakeGenericMethod(m.ReturnType);

                il.Emit(OpCodes.Call, call);

                var result = il.DeclareLocal(m.ReturnType);
                // This getter declares no argument array, so its result is local 0.
                il.Emit(OpCodes.Stloc_0, result);
                il.Emit(OpCodes.Ldloc_0, result);
            }

            il.Emit(OpCodes.Ret);
            return mb;
        }
        /// <summary>
        /// For an indexer getter the array holds the index arguments. For a setter such as
        /// set_Item(int i, V value) it holds [i, value], with the value last. SetItem receives no
        /// name.
        /// </summary>
        static MethodBuilder GenerateIndexer(MethodInfo m)
        {
            Type[] mTypes = m.GetParameters().Select(v => v.ParameterType).ToArray();

            MethodBuilder mb = tb.DefineMethod(m.Name, METHOD_ATTRIBUTES, CallingConventions.Standard, m.ReturnType, mTypes);
            var il = mb.GetILGenerator();

            il.DeclareLocal(typeof(object[]));

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldc_I4_S, mTypes.Length);
            il.Emit(OpCodes.Newarr, typeof(object));     // new object[

            il.Emit(OpCodes.Stloc_0);

            for (int i = 0; i < mTypes.Length; i++)
            {
                il.Emit(OpCodes.Ldloc_0);
                il.Emit(OpCodes.Ldc_I4_S, (sbyte)i);
                il.Emit(OpCodes.Ldarg_S, 1 + i);
                il.Emit(OpCodes.Box, mTypes[i]);
                il.Emit(OpCodes.Stelem_Ref); //  arr[i] = $1[i]
            }

            il.Emit(OpCodes.Ldloc_0);

            if (m.Name.StartsWith("set"))
            {
                MethodInfo call = typeof(TBase).GetMethod("SetItem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                il.Emit(OpCodes.Call, call);
            }
            else
            {
                MethodInfo call = typeof(TBase).GetMethod("GetItem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                call = call.MakeGenericMethod(m.ReturnType);
                il.Emit(OpCodes.Call, call);

                var result = il.DeclareLocal(m.ReturnType);
                il.Emit(OpCodes.Stloc_1, result);
                il.Emit(OpCodes.Ldloc_1, result);
            }

            il.Emit(OpCodes.Ret);
            return mb;
        }
        static MethodBuilder GenerateEventAccessor(EventInfo evt, MethodInfo m)
        {
            // The accessor kind is chosen by name prefix: add_ calls AddEvent and anything else
            // calls RemoveEvent, each with the event name and the handler argument.
            var isAdd = m.Name.StartsWith("add_");

            Type[] mTypes = m.GetParameters().Select(v => v.ParameterType).ToArray();

            MethodBuilder mb = tb.DefineMethod(m.Name, METHOD_ATTRIBUTES, CallingConventions.Standard, m.ReturnType, mTypes);
            var il = mb.GetILGenerator();

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldstr, evt.Name);
            il.Emit(OpCodes.Ldarg_1);
            var method = isAdd ? "AddEvent" : "RemoveEvent";
            il.Emit(OpCodes.Call, typeof(TBase).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

            il.Emit(OpCodes.Ret);
            return mb;
        }

        /// <summary>
        /// Type.GetMethods on an interface omits members of the interfaces it extends, so those
        /// interfaces are collected here and T itself is added last.
        /// </summary>
        static Type[] GetInterfaces()
        {
            var type = typeof(T);
            var list = type.GetInterfaces().ToList();
            list.Add(type);
            return list.ToArray();
        }
        static MemberInfo[] GetMembers()
        {
            return GetInterfaces().SelectMany(v => v.GetMembers()).Distinct().ToArray();
        }
        public static Type GetGenerateType()
        {
            return Type;
        }
    }
}

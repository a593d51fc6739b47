/*
 * Gives subclasses the attribute T found on their runtime type, plus a Description that falls back
 * to the class name.
 */
using System.ComponentModel;
using System.Reflection;

namespace WCS.Core;

public abstract class AttrClass<T> where T : System.Attribute
{
    public T Attr { get; private set; }

    public AttrClass()
    {
        // GetType() is the concrete subclass, so the attribute comes from the most-derived class;
        // Attr stays null when it is absent.
        Attr = GetType().GetCustomAttribute<T>();
    }
}

public abstract class DescriptionClass : AttrClass<DescriptionAttribute>
{
    public string Description
    {
        get
        {
            if (Attr != null)
                return Attr.Description;
            return GetType().Name;
        }
    }
}

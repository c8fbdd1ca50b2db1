/*
 * Answers reflection questions for the binder: whether properties, events or types are static,
 * whether a type is a delegate, disposable or derived from another, whether a parameter is a
 * params array, and which attribute of a given type is declared. Attribute lookups ignore
 * inherited attributes and return the first match, or default when there is none.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace smnetjs
{
    static class TypeInfo
    {
        public static bool IsStatic(PropertyInfo prop)
        {
            // A property may lack a getter, so the setter is used instead. Non-public accessors
            // count because true is passed.
            MethodInfo backing;
            if (prop.CanRead)
            {
                backing = prop.GetGetMethod(true);
            }
            else
            {
                backing = prop.GetSetMethod(true);
            }
            return backing.IsStatic;
        }

        public static bool IsStatic(EventInfo _event)
        {
            // An event's static-ness is read from its add accessor, including a non-public one.
            return _event.GetAddMethod(true).IsStatic;
        }

        public static bool IsStatic(Type type)
        {
            // C# compiles a static class as abstract and sealed, so both flags together identify
            // it.
            return (type.IsAbstract && type.IsSealed);
        }

        public static bool IsDelegate(Type type)
        {
            return typeof(System.Delegate).IsAssignableFrom(type);
        }

        public static bool IsDisposable(Type type)
        {
            return typeof(IDisposable).IsAssignableFrom(type);
        }

        public static bool IsParamArray(ParameterInfo param)
        {
            // Only attributes declared directly on the parameter count, because inherit is false.
            var attribute = from attrib in param.GetCustomAttributes(typeof(ParamArrayAttribute), false)
                            where attrib as ParamArrayAttribute != null
                            select attrib as ParamArrayAttribute;
            return (attribute.Count() > 0);
        }

        public static T GetAttribute<T>(MemberInfo member)
        {
            // Returns null when T is a reference type and no matching attribute exists, so callers
            // must check for it.
            var attribute = from attrib in member.GetCustomAttributes(typeof(T), false)
                            where attrib is T
                            select (T)attrib;

            if (attribute.Count() > 0)
            {
                return attribute.First();
            }
            return default(T);
        }

        public static T GetAttribute<T>(Type type)
        {
            var attribute = from attrib in type.GetCustomAttributes(typeof(T), false)
                            where attrib is T
                            select (T)attrib;

            if (attribute.Count() > 0)
            {
                return attribute.First();
            }
            return default(T);
        }

        public static bool InheritsFrom<T>(Type type)
        {
            // True for T itself, for subclasses, and for implementers when T is an interface.
            return typeof(T).IsAssignableFrom(type);
        }
    }
}

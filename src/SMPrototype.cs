/*
 * Exposes one .NET type to scripts. Define gives each script a global constructor, a prototype
 * object carrying the instance methods, static methods on the constructor, and accessor properties
 * for public fields, properties and events. Scripts then reach four callbacks: Constructor and
 * Method let SMBinder pick a member and invoke it, while Getter and Setter use reflection. Wrap
 * ties a managed object to one JS object per script and records it in instances, so FindInstance
 * can unwrap it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace smnetjs
{
	using jsval = System.UInt64;

	internal class SMHashtable<TKey, TValue> : Dictionary<TKey, TValue> where TValue : class
	{
		/// <summary>
		/// Reading a missing key gives null instead of throwing, which lets ReflectFunctions create
		/// each overload list on first use.
		/// </summary>
		public new TValue this[TKey key]
		{
			get
			{
				TValue value;
				TryGetValue(key, out value);
				return value;
			}
			set { base[key] = value; }
		}
	}

	internal unsafe class SMInstance
	{
		internal SMScript script;
		internal JSObject* obj;
		internal object instance;
	}

	internal unsafe class SMPrototype
	{
		internal Type type;
		internal String name;
		internal List<SMConstructorInfo> constructors;
		internal SMHashtable<String, List<SMMethodInfo>> functions;
		internal SMHashtable<String, List<SMMethodInfo>> sfunctions;
		internal Dictionary<IntPtr, SMInstance> instances = new Dictionary<IntPtr, SMInstance>();
		/// <summary>
		/// Holds the prototype object Define made for each script; Wrap needs an entry for the
		/// script it is given.
		/// </summary>
		private Dictionary<SMScript, IntPtr> mProtos = new Dictionary<SMScript, IntPtr>();
		private SMRuntime mRuntime;
		/// <summary>
		/// Each callback is made into a delegate once and held here for the prototype's lifetime,
		/// so what the engine was given stays reachable.
		/// </summary>
		private JSNative mConstructor;
		private JSNative mMethod;
		private JSPropertyOp mGetter;
		private JSStrictPropertyOp mSetter;

		internal SMPrototype(SMRuntime runtime, Type type)
		{
			mRuntime = runtime;
			this.type = type;
			// A generic definition such as List`1 is named List, and that is the global name
			// scripts use.
			name = type.IsGenericType ? type.Name.Substring(0, type.Name.IndexOf('`')) : type.Name;
			constructors = ReflectConstructors(type);
			functions = ReflectFunctions(type, false);
			sfunctions = ReflectFunctions(type, true);
			mConstructor = Constructor;
			mMethod = Method;
			mGetter = Getter;
			mSetter = Setter;
		}

		/// <summary>
		/// For a generic definition, reflection runs on the type closed over args, for example
		/// List`1 with String, since members of an open type cannot be invoked.
		/// </summary>
		internal List<SMConstructorInfo> ReflectGenericConstructors(Type[] args)
		{
			return ReflectConstructors(type.MakeGenericType(args));
		}

		internal SMHashtable<String, List<SMMethodInfo>> ReflectGenericFunctions(Type[] args, bool statics)
		{
			return ReflectFunctions(type.MakeGenericType(args), statics);
		}

		private static List<SMConstructorInfo> ReflectConstructors(Type type)
		{
			return type.GetConstructors().Select(c => new SMConstructorInfo(c)).ToList();
		}

		private static SMHashtable<String, List<SMMethodInfo>> ReflectFunctions(Type type, bool statics)
		{
			var table = new SMHashtable<String, List<SMMethodInfo>>();
			foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | (statics ? BindingFlags.Static : BindingFlags.Instance)))
			{
				// Special names such as get_X, set_X, add_Moved and operators are left out;
				// properties and events are reached through Getter and Setter instead.
				if (method.IsSpecialName == false)
				{
					(table[method.Name] ?? (table[method.Name] = new List<SMMethodInfo>())).Add(new SMMethodInfo(method));
				}
			}
			return table;
		}

		internal void Define(SMScript script)
		{
			JSContext* cx = script.mContext;
			JSFunction* ctor = SM.JS_DefineFunction(cx, script.mGlobal, Interop.ToUnmanagedString(name), mConstructor, 0, SM.JSFUN_CONSTRUCTOR);
			JSObject* cobj = SM.JS_GetFunctionObject(ctor);
			jsval proto;
			SM.JS_GetProperty(cx, cobj, Interop.ToUnmanagedString("prototype"), &proto);
			JSObject* pobj = SM.JSVAL_TO_OBJECT(proto);
			mProtos[script] = (IntPtr)pobj;

			foreach (String function in functions.Keys)
			{
				// One name stands for all of its overloads, and every method, instance or static,
				// shares the Method callback, which recovers the name from the callee.
				SM.JS_DefineFunction(cx, pobj, Interop.ToUnmanagedString(function), mMethod, 0, 0);
			}
			foreach (String function in sfunctions.Keys)
			{
				SM.JS_DefineFunction(cx, cobj, Interop.ToUnmanagedString(function), mMethod, 0, 0);
			}
			foreach (MemberInfo member in type.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
			{
				var field = member as FieldInfo;
				var property = member as PropertyInfo;
				var _event = member as EventInfo;
				if (field != null || property != null || _event != null)
				{
					bool isStatic = field != null ? field.IsStatic : property != null ? TypeInfo.IsStatic(property) : TypeInfo.IsStatic(_event);
					// Events get a setter but no getter, so assigning a function to one adds a
					// handler.
					SM.JS_DefineProperty(cx, isStatic ? cobj : pobj, Interop.ToUnmanagedString(member.Name), SM.JSVAL_VOID, _event != null ? null : mGetter, mSetter, 0);
				}
			}
		}

		internal jsval Wrap(SMScript script, object value)
		{
			// Reusing the JS object made for the same reference keeps identity, so p.Self() === p;
			// a boxed struct is a new reference each time and gets a new object.
			SMInstance instance = instances.Values.Find(i => i.script == script && i.instance == value);
			if (instance == null)
			{
				instance = new SMInstance { script = script, instance = value };
				instance.obj = SM.JS_NewObject(script.mContext, null, (JSObject*)mProtos[script], null);
				instances[(IntPtr)instance.obj] = instance;
			}
			return SM.OBJECT_TO_JSVAL(instance.obj);
		}

		/// <summary>
		/// Reports "Type.member: message" on the context and returns 0, the failure result for
		/// every callback.
		/// </summary>
		private int Fail(JSContext* cx, String member, String message)
		{
			sbyte* str = Interop.ToUnmanagedString(name + "." + member + ": " + message);
			SM.JS_ReportError(cx, str);
			Marshal.FreeHGlobal((IntPtr)str);
			return 0;
		}

		private int Fail(JSContext* cx, String member, Exception e)
		{
			// Invoked members throw TargetInvocationException, so one inner level is unwrapped to
			// report, for example, System.InvalidOperationException: bad.
			e = e.InnerException ?? e;
			return Fail(cx, member, e.GetType().FullName + ": " + e.Message);
		}

		private object[] Arguments(SMScript script, uint argc, jsval* vp)
		{
			var args = new object[argc];
			for (int i = 0; i < argc; ++i)
			{
				// vp[0] holds the callee and vp[1] holds this, so the arguments start at vp[2];
				// the result is written back to vp[0].
				args[i] = Interop.FromJSVal(script, vp[i + 2]);
			}
			return args;
		}

		private int Constructor(JSContext* cx, uint argc, jsval* vp)
		{
			SMScript script = mRuntime.FindScript(cx);
			object[] args = Arguments(script, argc, vp);
			try
			{
				object value;
				if (TypeInfo.IsDelegate(type))
				{
					value = SMBinder.BindToDelegate(script, type, args);
				}
				else
				{
					ConstructorInfo constructor = SMBinder.BindToConstructor(script, this, ref args);
					value = constructor == null ? null : constructor.Invoke(args);
				}
				if (value == null)
				{
					return Fail(cx, name, "no constructor fits");
				}
				// The new object goes through ToJSVal, so the script receives the wrapper from
				// Wrap as the constructed value.
				Interop.ToJSVal(script, value, vp);
				return 1;
			}
			catch (Exception e)
			{
				return Fail(cx, name, e);
			}
		}

		private int Method(JSContext* cx, uint argc, jsval* vp)
		{
			SMScript script = mRuntime.FindScript(cx);
			String function = new SMFunction(script, vp[0]).GetName();
			// For a static call, this is the constructor object, which no prototype recorded, so
			// instance is null and Invoke gets no target.
			SMInstance instance = mRuntime.FindInstance(SM.JSVAL_TO_OBJECT(vp[1]));
			object[] args = Arguments(script, argc, vp);
			try
			{
				MethodInfo method = SMBinder.BindToMethod(script, this, instance, function, ref args);
				if (method == null)
				{
					return Fail(cx, function, "no overload fits");
				}
				Interop.ToJSVal(script, method.Invoke(instance == null ? null : instance.instance, args), vp);
				return 1;
			}
			catch (Exception e)
			{
				return Fail(cx, function, e);
			}
		}

		private MemberInfo Member(JSContext* cx, JSObject* obj, jsval id, out SMScript script, out object target)
		{
			jsval value;
			SM.JS_IdToValue(cx, id, &value);
			script = mRuntime.FindScript(cx);
			SMInstance instance = mRuntime.FindInstance(obj);
			target = instance == null ? null : instance.instance;
			// The runtime type of the instance is used, so a List<String> resolves Count on the
			// closed type; the first public member with that name is taken.
			return (target == null ? type : target.GetType()).GetMember(Interop.FromJSValToManagedString(cx, value))[0];
		}

		private int Getter(JSContext* cx, JSObject* obj, jsval id, jsval* vp)
		{
			SMScript script;
			object target;
			MemberInfo member = Member(cx, obj, id, out script, out target);
			try
			{
				var field = member as FieldInfo;
				Interop.ToJSVal(script, field != null ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target), vp);
				return 1;
			}
			catch (Exception e)
			{
				return Fail(cx, member.Name, e);
			}
		}

		private int Setter(JSContext* cx, JSObject* obj, jsval id, int strict, jsval* vp)
		{
			SMScript script;
			object target;
			MemberInfo member = Member(cx, obj, id, out script, out target);
			var field = member as FieldInfo;
			var property = member as PropertyInfo;
			var _event = member as EventInfo;
			object value = Interop.FromJSVal(script, *vp);
			Type typeTo = field != null ? field.FieldType : property != null ? property.PropertyType : _event.EventHandlerType;
			// Conversion comes first: p.X = '7' stores 7, while 'abc' fails with "Point.X: the
			// value does not fit Int32".
			if (Interop.ChangeType(script, ref value, typeTo) == false)
			{
				return Fail(cx, member.Name, "the value does not fit " + typeTo.Name);
			}
			try
			{
				if (field != null)
				{
					field.SetValue(target, value);
				}
				else if (property != null)
				{
					property.SetValue(target, value);
				}
				else
				{
					_event.AddEventHandler(target, (Delegate)value);
				}
				return 1;
			}
			catch (Exception e)
			{
				return Fail(cx, member.Name, e);
			}
		}
	}
}

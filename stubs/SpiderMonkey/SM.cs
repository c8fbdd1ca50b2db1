// Stand-in for SpiderMonkey 1.8.5's C API (mozjs185), which no registry serves: the calls smnetjs
// makes, under their 1.8.5 names, running the scripts on Jint. A jsval, JSObject*, JSString* or
// JSFunction* is an index into one table of Jint values; a JSContext* indexes a list of contexts, one Jint engine each.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Descriptors;
using Jint.Runtime.Interop;

namespace smnetjs
{
	using jsval = System.UInt64;

	public struct JSRuntime { }
	public struct JSContext { }
	public struct JSObject { }
	public struct JSString { }
	public struct JSFunction { }

	public unsafe delegate int JSNative(JSContext* cx, uint argc, jsval* vp);
	public unsafe delegate int JSPropertyOp(JSContext* cx, JSObject* obj, jsval id, jsval* vp);
	public unsafe delegate int JSStrictPropertyOp(JSContext* cx, JSObject* obj, jsval id, int strict, jsval* vp);
	public unsafe delegate void JSErrorReporter(JSContext* cx, sbyte* message, IntPtr report);

	public enum JSType { JSTYPE_VOID, JSTYPE_OBJECT, JSTYPE_FUNCTION, JSTYPE_STRING, JSTYPE_NUMBER, JSTYPE_BOOLEAN }

	public static unsafe class SM
	{
		class Context
		{
			public Engine engine;
			public JSErrorReporter reporter;
		}

		public const uint JSFUN_CONSTRUCTOR = 0x200;
		public const jsval JSVAL_NULL = 0;
		public const jsval JSVAL_VOID = 1;

		static List<JsValue> values = new List<JsValue> { JsValue.Null, JsValue.Undefined };
		static Dictionary<JsValue, jsval> handles = new Dictionary<JsValue, jsval>(ReferenceEqualityComparer.Instance) { { JsValue.Null, 0 }, { JsValue.Undefined, 1 } };
		static List<Context> contexts = new List<Context>();
		[ThreadStatic]
		static String error;

		static JsValue V(jsval v)
		{
			lock (values)
			{
				return values[(int)v];
			}
		}

		static jsval Box(JsValue v)
		{
			lock (values)
			{
				jsval h;
				if (handles.TryGetValue(v, out h))
				{
					return h;
				}
				values.Add(v);
				h = (jsval)(values.Count - 1);
				if (v is ObjectInstance)
				{
					handles[v] = h;
				}
				return h;
			}
		}

		static Context C(JSContext* cx)
		{
			lock (values)
			{
				return contexts[(int)cx - 1];
			}
		}

		static Engine E(JSContext* cx)
		{
			return C(cx).engine;
		}

		static JsValue Check(JSContext* cx, int ok, jsval v)
		{
			if (ok == 0)
			{
				throw new JavaScriptException(E(cx).Intrinsics.Error, error);
			}
			return V(v);
		}

		static int Report(JSContext* cx, JavaScriptException e)
		{
			IntPtr message = Marshal.StringToCoTaskMemUTF8(e.Message);
			JSErrorReporter reporter = C(cx).reporter;
			if (reporter != null)
			{
				reporter(cx, (sbyte*)message, IntPtr.Zero);
			}
			Marshal.FreeCoTaskMem(message);
			return 0;
		}

		public static JSRuntime* JS_NewRuntime(uint maxbytes)
		{
			// Ignores maxbytes and always returns 1, whereas SpiderMonkey creates a runtime with
			// that heap limit.
			return (JSRuntime*)1;
		}

		public static JSContext* JS_NewContext(JSRuntime* rt, uint stackChunkSize)
		{
			lock (values)
			{
				contexts.Add(new Context());
				return (JSContext*)contexts.Count;
			}
		}

		public static void JS_SetErrorReporter(JSContext* cx, JSErrorReporter er)
		{
			C(cx).reporter = er;
		}

		public static void JS_ReportError(JSContext* cx, sbyte* message)
		{
			error = Marshal.PtrToStringUTF8((IntPtr)message);
		}

		public static JSObject* JS_NewCompartmentAndGlobalObject(JSContext* cx, void* clasp, void* principals)
		{
			C(cx).engine = new Engine();
			return (JSObject*)Box(E(cx).Global);
		}

		public static int JS_InitStandardClasses(JSContext* cx, JSObject* obj)
		{
			// Does nothing, unlike SpiderMonkey, which defines the standard classes on obj; Jint's
			// Engine already has them.
			return 1;
		}

		public static JSObject* JS_NewObject(JSContext* cx, void* clasp, JSObject* proto, JSObject* parent)
		{
			// Ignores clasp and parent, which SpiderMonkey uses for the object's class and parent.
			var obj = new JsObject(E(cx)) { Prototype = (ObjectInstance)V((jsval)proto) };
			return (JSObject*)Box(obj);
		}

		public static JSFunction* JS_DefineFunction(JSContext* cx, JSObject* obj, sbyte* name, JSNative call, uint nargs, uint attrs)
		{
			Engine engine = E(cx);
			String n = Marshal.PtrToStringUTF8((IntPtr)name);
			ClrFunction native = null;
			native = new ClrFunction(engine, n, (self, args) =>
			{
				jsval* vp = stackalloc jsval[args.Length + 2];
				vp[0] = Box(native);
				vp[1] = Box(self);
				for (int i = 0; i < args.Length; ++i)
				{
					vp[i + 2] = Box(args[i]);
				}
				return Check(cx, call(cx, (uint)args.Length, vp), vp[0]);
			}, (int)nargs, PropertyFlag.Configurable);
			JsValue f = native;
			if ((attrs & JSFUN_CONSTRUCTOR) != 0)
			{
				f = engine.Call(engine.Evaluate("(function (f) { return function " + n + "() { return f.apply(this, arguments) } })"), f);
			}
			((ObjectInstance)V((jsval)obj)).Set(n, f);
			return (JSFunction*)Box(f);
		}

		/// <summary>
		/// attrs is ignored and the property is always enumerable, while SpiderMonkey with attrs 0
		/// makes it non-enumerable.
		/// </summary>
		public static int JS_DefineProperty(JSContext* cx, JSObject* obj, sbyte* name, jsval value, JSPropertyOp getter, JSStrictPropertyOp setter, uint attrs)
		{
			Engine engine = E(cx);
			JsValue n = Marshal.PtrToStringUTF8((IntPtr)name);
			jsval id = Box(n);
			JsValue get = getter == null ? null : new ClrFunction(engine, "get", (self, args) =>
			{
				jsval v = value;
				return Check(cx, getter(cx, (JSObject*)Box(self), id, &v), v);
			}, 0, PropertyFlag.Configurable);
			JsValue set = setter == null ? null : new ClrFunction(engine, "set", (self, args) =>
			{
				jsval v = Box(args.Length > 0 ? args[0] : JsValue.Undefined);
				return Check(cx, setter(cx, (JSObject*)Box(self), id, 0, &v), JSVAL_VOID);
			}, 1, PropertyFlag.Configurable);
			((ObjectInstance)V((jsval)obj)).DefineOwnProperty(n, new GetSetPropertyDescriptor(get, set, true, true));
			return 1;
		}

		public static int JS_IdToValue(JSContext* cx, jsval id, jsval* vp)
		{
			*vp = id;
			return 1;
		}

		public static int JS_GetProperty(JSContext* cx, JSObject* obj, sbyte* name, jsval* vp)
		{
			*vp = Box(((ObjectInstance)V((jsval)obj)).Get(Marshal.PtrToStringUTF8((IntPtr)name)));
			return 1;
		}

		/// <summary>
		/// Ignores obj, filename and lineno, and runs the source on the context's Jint global.
		/// </summary>
		public static int JS_EvaluateScript(JSContext* cx, JSObject* obj, sbyte* bytes, uint length, sbyte* filename, uint lineno, jsval* rval)
		{
			try
			{
				*rval = Box(E(cx).Evaluate(Marshal.PtrToStringUTF8((IntPtr)bytes, (int)length)));
				return 1;
			}
			catch (JavaScriptException e)
			{
				return Report(cx, e);
			}
		}

		public static int JS_CallFunctionValue(JSContext* cx, JSObject* obj, jsval fval, uint argc, jsval* argv, jsval* rval)
		{
			var args = new JsValue[argc];
			for (int i = 0; i < argc; ++i)
			{
				args[i] = V(argv[i]);
			}
			try
			{
				*rval = Box(E(cx).Call(V(fval), V((jsval)obj), args));
				return 1;
			}
			catch (JavaScriptException e)
			{
				return Report(cx, e);
			}
		}

		public static JSType JS_TypeOfValue(JSContext* cx, jsval v)
		{
			JsValue x = V(v);
			return x.IsUndefined() ? JSType.JSTYPE_VOID : x.IsBoolean() ? JSType.JSTYPE_BOOLEAN : x.IsNumber() ? JSType.JSTYPE_NUMBER
				: x.IsString() ? JSType.JSTYPE_STRING : x.IsCallable() ? JSType.JSTYPE_FUNCTION : JSType.JSTYPE_OBJECT;
		}

		public static JSFunction* JS_ValueToFunction(JSContext* cx, jsval v)
		{
			return (JSFunction*)v;
		}

		public static JSObject* JS_GetFunctionObject(JSFunction* fun)
		{
			return (JSObject*)fun;
		}

		public static JSString* JS_GetFunctionId(JSFunction* fun)
		{
			return (JSString*)Box(((ObjectInstance)V((jsval)fun)).Get("name"));
		}

		public static JSString* JS_ValueToString(JSContext* cx, jsval v)
		{
			return (JSString*)Box(TypeConverter.ToString(V(v)));
		}

		public static sbyte* JS_EncodeString(JSContext* cx, JSString* str)
		{
			return (sbyte*)Marshal.StringToCoTaskMemUTF8(V((jsval)str).AsString());
		}

		public static void JS_free(JSContext* cx, void* p)
		{
			Marshal.FreeCoTaskMem((IntPtr)p);
		}

		public static JSString* JS_NewStringCopyZ(JSContext* cx, sbyte* s)
		{
			return (JSString*)Box(Marshal.PtrToStringUTF8((IntPtr)s));
		}

		public static int JS_NewNumberValue(JSContext* cx, double d, jsval* rval)
		{
			*rval = Box(d);
			return 1;
		}

		public static bool JSVAL_IS_NULL(jsval v)
		{
			return V(v).IsNull();
		}

		public static bool JSVAL_IS_INT(jsval v)
		{
			// Any whole number in Int32 range, even one computed as a double or -0, counts as an
			// int here; SpiderMonkey checks the value's int tag.
			return V(v).IsNumber() && V(v).AsNumber() == (int)V(v).AsNumber();
		}

		public static int JSVAL_TO_INT(jsval v)
		{
			return (int)V(v).AsNumber();
		}

		public static double JSVAL_TO_DOUBLE(jsval v)
		{
			return V(v).AsNumber();
		}

		public static int JSVAL_TO_BOOLEAN(jsval v)
		{
			return V(v).AsBoolean() ? 1 : 0;
		}

		public static jsval BOOLEAN_TO_JSVAL(int b)
		{
			return Box(b != 0);
		}

		public static jsval STRING_TO_JSVAL(JSString* str)
		{
			return (jsval)str;
		}

		public static jsval OBJECT_TO_JSVAL(JSObject* obj)
		{
			return (jsval)obj;
		}

		public static JSObject* JSVAL_TO_OBJECT(jsval v)
		{
			return (JSObject*)v;
		}
	}
}

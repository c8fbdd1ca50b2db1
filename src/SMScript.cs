/*
 * Gives each script its own context and a global object with the standard classes, and evaluates
 * source there, converting the result with FromJSVal.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace smnetjs
{
	using jsval = System.UInt64;

	public unsafe class SMScript
	{
		internal String mName;
		internal SMRuntime mRuntime;
		internal JSContext* mContext;
		internal JSObject* mGlobal;

		internal SMScript(SMRuntime runtime, String name)
		{
			mRuntime = runtime;
			mName = name;
			mContext = SM.JS_NewContext(runtime.mRuntime, 8192);
			mGlobal = SM.JS_NewCompartmentAndGlobalObject(mContext, null, null);
			SM.JS_InitStandardClasses(mContext, mGlobal);
		}

		public String Name
		{
			get { return mName; }
		}

		public object Eval(String source)
		{
			jsval rval;
			sbyte* bytes = Interop.ToUnmanagedString(source);
			// The length is in UTF-8 bytes, not chars, so é counts as two.
			int ok = SM.JS_EvaluateScript(mContext, mGlobal, bytes, (uint)Encoding.UTF8.GetByteCount(source), null, 0, &rval);
			Marshal.FreeHGlobal((IntPtr)bytes);
			// A failure and a null or undefined result both give null.
			return ok == 0 ? null : Interop.FromJSVal(this, rval);
		}
	}
}

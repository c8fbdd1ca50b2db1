/*
 * Wraps a script function value so .NET code can read its name and call it, with the script's
 * global object as this. Arguments pass through ToJSVal and the result through FromJSVal.
 */
using System;

namespace smnetjs
{
	using jsval = System.UInt64;

	public unsafe class SMFunction
	{
		private SMScript mScript;
		internal jsval mValue;

		internal SMFunction(SMScript script, jsval value)
		{
			mScript = script;
			mValue = value;
		}

		public String GetName()
		{
			JSFunction* fun = SM.JS_ValueToFunction(mScript.mContext, mValue);
			return Interop.FromJSValToManagedString(mScript.mContext, SM.STRING_TO_JSVAL(SM.JS_GetFunctionId(fun)));
		}

		public object Invoke(params object[] args)
		{
			jsval rval;
			jsval* argv = stackalloc jsval[args.Length];
			for (int i = 0; i < args.Length; ++i)
			{
				Interop.ToJSVal(mScript, args[i], &argv[i]);
			}
			if (SM.JS_CallFunctionValue(mScript.mContext, mScript.mGlobal, mValue, (uint)args.Length, argv, &rval) == 0)
			{
				// A failed call and a call that yields undefined both give null.
				return null;
			}
			return Interop.FromJSVal(mScript, rval);
		}
	}
}

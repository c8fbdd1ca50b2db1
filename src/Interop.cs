/*
 * Converts values that cross the native boundary: delegates become raw function pointers, managed
 * strings become HGlobal ANSI buffers and back, and jsvals are turned into strings through SM
 * calls.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

namespace smnetjs
{
	using jsval = System.UInt64;

	public static partial class Interop
	{
		internal static unsafe void* DelegatePointer(Delegate del)
		{
			IntPtr ptr = Marshal.GetFunctionPointerForDelegate(del);
			return ptr.ToPointer();
		}

		internal static unsafe sbyte* ToUnmanagedString(String str)
		{
			// The UTF-8 bytes are reinterpreted in the default encoding, so the ANSI marshaller
			// writes those bytes out; ToManagedString undoes this step. The caller owns the
			// returned HGlobal buffer.
			str = System.Text.Encoding.Default.GetString(System.Text.Encoding.UTF8.GetBytes(str));
			IntPtr ptr = Marshal.StringToHGlobalAnsi(str);
			return (sbyte*)ptr.ToPointer();
		}

		internal static unsafe String ToManagedString(sbyte* str)
		{
			var ptr = new IntPtr(str);
			String managed = Marshal.PtrToStringAnsi(ptr);
			return System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(managed));
		}

		internal static unsafe String FromJSValToManagedString(JSContext* cx, jsval value)
		{
			JSString* jsstr = SM.JS_ValueToString(cx, value);
			sbyte* _str = SM.JS_EncodeString(cx, jsstr);
			var ptr = new IntPtr(_str);
			String managed = Marshal.PtrToStringAnsi(ptr);
			managed = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(managed));
			// The buffer from SM.JS_EncodeString is freed only after it has been copied into a
			// managed string.
			SM.JS_free(cx, _str);
			return managed;
		}

		internal static unsafe sbyte* FromJSValToUnmanagedString(JSContext* cx, jsval value)
		{
			JSString* jsstr = SM.JS_ValueToString(cx, value);
			// Unlike FromJSValToManagedString, this returns the encoded buffer without freeing it,
			// so the caller must release it.
			return SM.JS_EncodeString(cx, jsstr);
		}

		/// <summary>
		/// Lets callers that hold only an IntPtr fill a jsval slot through the pointer overload.
		/// </summary>
		public static unsafe void ToJSVal(SMScript script, object value, [Out] IntPtr rval)
		{
			ToJSVal(script, value, (jsval*)rval.ToPointer());
		}
	}
}

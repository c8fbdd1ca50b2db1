/*
 * Converts values between .NET and the engine's jsval form, and coerces them to parameter or
 * member types. ToJSVal wraps any non-primitive object through its embedded prototype, and
 * FromJSVal unwraps objects a prototype created. ChangeType is the last step before a value is
 * stored or passed.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace smnetjs
{
	using jsval = System.UInt64;

	public static partial class Interop
	{
		internal static unsafe void ToJSVal(SMScript script, object value, jsval* rval)
		{
			if (value == null)
			{
				*rval = SM.JSVAL_NULL;
			}
			else if (value is Boolean)
			{
				*rval = SM.BOOLEAN_TO_JSVAL((Boolean)value ? 1 : 0);
			}
			else if (value is String || value is Char)
			{
				// The engine keeps its own copy of the string, so the unmanaged buffer can be
				// freed right after.
				sbyte* str = ToUnmanagedString(value.ToString());
				*rval = SM.STRING_TO_JSVAL(SM.JS_NewStringCopyZ(script.mContext, str));
				Marshal.FreeHGlobal((IntPtr)str);
			}
			else if (value is SMFunction)
			{
				*rval = ((SMFunction)value).mValue;
			}
			else if (value.GetType().IsPrimitive || value is Decimal)
			{
				SM.JS_NewNumberValue(script.mContext, Convert.ToDouble(value), rval);
			}
			else
			{
				// Embed does nothing for a type that is already embedded, so any object, even of a
				// type never embedded, gets a prototype before it is wrapped.
				script.mRuntime.Embed(value.GetType());
				*rval = script.mRuntime.FindProto(value.GetType()).Wrap(script, value);
			}
		}

		public static unsafe object FromJSVal(SMScript script, jsval value)
		{
			switch (SM.JS_TypeOfValue(script.mContext, value))
			{
				case JSType.JSTYPE_BOOLEAN:
					return SM.JSVAL_TO_BOOLEAN(value) != 0;
				case JSType.JSTYPE_NUMBER:
					// Whole numbers come back as Int32, so 1 + 2 gives the int 3, while 5 / 2
					// gives the double 2.5.
					return SM.JSVAL_IS_INT(value) ? (object)SM.JSVAL_TO_INT(value) : SM.JSVAL_TO_DOUBLE(value);
				case JSType.JSTYPE_STRING:
					return FromJSValToManagedString(script.mContext, value);
				case JSType.JSTYPE_FUNCTION:
					return new SMFunction(script, value);
				case JSType.JSTYPE_OBJECT:
					if (SM.JSVAL_IS_NULL(value))
					{
						return null;
					}
					SMInstance instance = script.mRuntime.FindInstance(SM.JSVAL_TO_OBJECT(value));
					return instance != null ? instance.instance : FromJSValToManagedString(script.mContext, value);
			}
			return null;
		}

		public static bool ChangeType(SMScript script, ref object value, Type typeTo)
		{
			if (value == null)
			{
				return !typeTo.IsValueType;
			}
			if (typeTo.IsInstanceOfType(value))
			{
				return true;
			}
			if (value is SMFunction && TypeInfo.IsDelegate(typeTo))
			{
				value = SMBinder.BindToDelegate(script, typeTo, value);
				return value != null;
			}
			try
			{
				// A failure leaves value untouched, since it is assigned only after Convert
				// succeeds: "12" becomes the int 12, while "abc" throws and yields false.
				value = Convert.ChangeType(value, typeTo, CultureInfo.InvariantCulture);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}

/*
 * Owns the engine runtime, every script made by InitScript, and one prototype per embedded type,
 * and keeps them in step. Embed defines a new type in all existing scripts, and InitScript defines
 * all embedded types in a new script, so the two can be called in either order. The Find methods
 * map engine pointers and names back to scripts, prototypes, wrapped objects and types.
 */
using System;
using System.Collections.Generic;

namespace smnetjs
{
	public delegate void ScriptErrorHandler(SMScript script, String message);

	public unsafe class SMRuntime
	{
		internal JSRuntime* mRuntime;
		private List<SMScript> mScripts = new List<SMScript>();
		private Dictionary<Type, SMPrototype> mProtos = new Dictionary<Type, SMPrototype>();
		/// <summary>
		/// Held in a field so that the reporter delegate given to every context stays reachable.
		/// </summary>
		private JSErrorReporter mErrorReporter;

		public event ScriptErrorHandler OnScriptError;

		public SMRuntime()
		{
			mRuntime = SM.JS_NewRuntime(8 * 1024 * 1024);
			mErrorReporter = ReportError;
		}

		public bool Embed(Type type)
		{
			if (type.IsGenericType)
			{
				// Closed generics collapse to their definition, so List<int> and List<String>
				// share one prototype, and a second Embed returns false.
				type = type.GetGenericTypeDefinition();
			}
			if (mProtos.ContainsKey(type))
			{
				return false;
			}
			var proto = new SMPrototype(this, type);
			mProtos[type] = proto;
			foreach (SMScript script in mScripts)
			{
				proto.Define(script);
			}
			return true;
		}

		public SMScript InitScript(String name)
		{
			var script = new SMScript(this, name);
			SM.JS_SetErrorReporter(script.mContext, mErrorReporter);
			mScripts.Add(script);
			foreach (SMPrototype proto in mProtos.Values)
			{
				proto.Define(script);
			}
			return script;
		}

		private void ReportError(JSContext* cx, sbyte* message, IntPtr report)
		{
			if (OnScriptError != null)
			{
				OnScriptError(FindScript(cx), Interop.ToManagedString(message));
			}
		}

		internal SMScript FindScript(JSContext* cx)
		{
			IntPtr context = (IntPtr)cx;
			return mScripts.Find(script => (IntPtr)script.mContext == context);
		}

		internal SMPrototype FindProto(Type type)
		{
			SMPrototype proto;
			mProtos.TryGetValue(type.IsGenericType ? type.GetGenericTypeDefinition() : type, out proto);
			return proto;
		}

		internal SMInstance FindInstance(JSObject* obj)
		{
			SMInstance instance = null;
			foreach (SMPrototype proto in mProtos.Values)
			{
				if (proto.instances.TryGetValue((IntPtr)obj, out instance))
				{
					break;
				}
			}
			return instance;
		}

		internal Type FindType(String name)
		{
			switch (name)
			{
				case "String": return typeof(String);
				case "Number": return typeof(Double);
				case "Boolean": return typeof(Boolean);
				case "Object": return typeof(Object);
			}
			SMPrototype proto = mProtos.Values.Find(p => p.name == name);
			return proto == null ? null : proto.type;
		}
	}
}

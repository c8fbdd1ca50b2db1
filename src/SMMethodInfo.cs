/*
 * Pairs each reflected method or constructor with its SMMethod or SMConstructor attribute, whose
 * Script flag marks members the tests call without passing their SMScript argument.
 */
using System;
using System.Reflection;

namespace smnetjs
{
	[AttributeUsage(AttributeTargets.Method)]
	public class SMMethod : Attribute
	{
		public bool Script { get; set; }
	}

	[AttributeUsage(AttributeTargets.Constructor)]
	public class SMConstructor : Attribute
	{
		public bool Script { get; set; }
	}

	internal class SMMethodInfo
	{
		public MethodInfo Method;
		public SMMethod Attribute;

		public SMMethodInfo(MethodInfo method)
		{
			Method = method;
			// A missing attribute becomes a default one with Script false, so Attribute is never
			// null.
			Attribute = TypeInfo.GetAttribute<SMMethod>(method) ?? new SMMethod();
		}
	}

	internal class SMConstructorInfo
	{
		public ConstructorInfo Method;
		public SMConstructor Attribute;

		public SMConstructorInfo(ConstructorInfo method)
		{
			Method = method;
			Attribute = TypeInfo.GetAttribute<SMConstructor>(method) ?? new SMConstructor();
		}
	}
}

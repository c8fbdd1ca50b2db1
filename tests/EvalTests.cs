/*
 * Checks Eval's value conversion, calling a script function from .NET, error reporting and
 * ChangeType, each on a fresh runtime with no types embedded.
 */
using System;
using smnetjs;
using Xunit;

public class EvalTests
{
	[Fact]
	public void EvalReturnsValues()
	{
		SMScript script = new SMRuntime().InitScript("s");
		// 1 + 2 comes back as the int 3, and 5 / 2 as the double 2.5.
		Assert.Equal(3, script.Eval("1 + 2"));
		Assert.Equal(2.5, script.Eval("5 / 2"));
		Assert.Equal("héllo wörld", script.Eval("'héllo' + ' wörld'"));
		Assert.Equal(true, script.Eval("2 > 1"));
		Assert.Null(script.Eval("null"));
	}

	[Fact]
	public void ScriptFunctionIsInvokedFromNet()
	{
		var add = (SMFunction)new SMRuntime().InitScript("s").Eval("(function add(a, b) { return a + b })");
		Assert.Equal("add", add.GetName());
		Assert.Equal(5, add.Invoke(2, 3));
	}

	[Fact]
	public void ScriptErrorsReachOnScriptError()
	{
		var runtime = new SMRuntime();
		SMScript script = runtime.InitScript("s");
		SMScript failed = null;
		String message = null;
		runtime.OnScriptError += (s, m) => { failed = s; message = m; };
		// A syntax error makes Eval return null and reports the failing script.
		Assert.Null(script.Eval("1 +"));
		Assert.Same(script, failed);
		Assert.Null(script.Eval("throw new Error('boom')"));
		Assert.Contains("boom", message);
	}

	[Fact]
	public void ChangeTypeConvertsOrRefuses()
	{
		SMScript script = new SMRuntime().InitScript("s");
		object value = "12";
		Assert.True(Interop.ChangeType(script, ref value, typeof(int)));
		Assert.Equal(12, value);
		value = "abc";
		Assert.False(Interop.ChangeType(script, ref value, typeof(int)));
		value = null;
		// null cannot become the value type int.
		Assert.False(Interop.ChangeType(script, ref value, typeof(int)));
		value = script.Eval("(function (x) { return x * 2 })");
		// The script function becomes a delegate through SMBinder, here doubling 4 to 8.
		Assert.True(Interop.ChangeType(script, ref value, typeof(Func<int, int>)));
		Assert.Equal(8, ((Func<int, int>)value)(4));
	}
}

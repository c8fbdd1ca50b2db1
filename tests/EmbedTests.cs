/*
 * Exercises embedding end to end: a Point with overloads, optional and params parameters,
 * script-aware members, static and instance state, and an event, plus generic library types, each
 * driven from script source through Eval. Each test gets a fresh runtime, since xUnit builds a new
 * EmbedTests for each test.
 */
using System;
using System.Collections.Generic;
using smnetjs;
using Xunit;

public class Point
{
	public static int Count;
	public static String Label { get; set; }
	public int X { get; set; }
	public int Y;
	public String Name;
	public event Action<int> Moved;

	public Point(int x, int y)
	{
		X = x;
		Y = y;
	}

	public Point(Point from, int d = 0, params String[] names) : this(from.X + d, from.Y + d)
	{
		Name = String.Join(",", names);
	}

	[SMConstructor(Script = true)]
	public Point(SMScript script, String name)
	{
		Name = script.Name + "/" + name;
	}

	public String Add(double d)
	{
		return "double";
	}

	public Point Add(int n)
	{
		return new Point(X + n, Y + n);
	}

	public Point Add(Point p)
	{
		return new Point(X + p.X, Y + p.Y);
	}

	public static Point Add(Point a, Point b)
	{
		return a.Add(b);
	}

	public int Sum(params int[] values)
	{
		int sum = 0;
		foreach (int value in values)
		{
			sum += value;
		}
		return sum;
	}

	public static int Max(int a, int b = 7, params int[] more)
	{
		foreach (int value in more)
		{
			a = Math.Max(a, value);
		}
		return Math.Max(a, b);
	}

	public T Echo<T>(T value)
	{
		return value;
	}

	[SMMethod(Script = true)]
	public String ScriptName(SMScript script)
	{
		return script.Name;
	}

	[SMMethod(Script = true)]
	public int Tag(SMScript script, int n = 5)
	{
		return n;
	}

	public int Apply(Func<int, int> f)
	{
		return f(X);
	}

	public Point Self()
	{
		return this;
	}

	public void Move(int dx)
	{
		X += dx;
		Moved(dx);
	}

	public void Fail()
	{
		throw new InvalidOperationException("bad");
	}

	public override String ToString()
	{
		return "(" + X + ", " + Y + ")";
	}
}

public static class Tools
{
	public static int Twice(int x)
	{
		return x * 2;
	}
}

public class EmbedTests
{
	private SMRuntime runtime = new SMRuntime();
	private String error;

	private SMScript Script()
	{
		// The script exists before the types are embedded, so each test relies on Embed defining
		// types in scripts that already exist.
		SMScript script = runtime.InitScript("s");
		foreach (Type type in new[] { typeof(Point), typeof(Tools), typeof(List<>), typeof(Dictionary<,>), typeof(Func<,>) })
		{
			runtime.Embed(type);
		}
		runtime.OnScriptError += (s, m) => error = m;
		return script;
	}

	[Fact]
	public void ConstructorsAndOverloadOrder()
	{
		SMScript s = Script();
		Assert.Equal("(4, 5)", s.Eval("var p = new Point(3, 4); p.Add(new Point(1, 1)).ToString()"));
		// p.Add(10) is expected to pick Add(int) and give (13, 14), while 0.5 picks the double
		// overload.
		Assert.Equal("(13, 14)", s.Eval("p.Add(10).ToString()"));
		Assert.Equal("double", s.Eval("p.Add(0.5)"));
		// The constructor marked with SMConstructor Script receives the script, named s, so the
		// name is s/a.
		Assert.Equal("s/a", s.Eval("new Point('a').Name"));
		// Matches Point(Point, int, String[]) with d defaulting to 0 and no names.
		Assert.Equal("(3, 4)", s.Eval("new Point(p).ToString()"));
		// Wrap reuses one JS object per managed reference, so the identities hold.
		Assert.Equal(true, s.Eval("p.Self() === p.Self() && p.Self() === p"));
		var point = new Point(1, 2);
		Assert.Equal("(1, 2)", ((SMFunction)s.Eval("(function (q) { return q.ToString() })")).Invoke(point));
	}

	[Fact]
	public void OptionalParamsAndScriptParameters()
	{
		SMScript s = Script();
		Assert.Equal(6, s.Eval("var p = new Point(3, 4); p.Sum(1, 2, 3)"));
		// b falls back to its default of 7, and Max(3, 7) is 7.
		Assert.Equal(7, s.Eval("Point.Max(3)"));
		Assert.Equal("s", s.Eval("p.ScriptName()"));
		Assert.Equal(9, s.Eval("p.Tag(9)"));
		Assert.Equal(5, s.Eval("p.Tag()"));
	}

	[Fact]
	public void StaticMethods()
	{
		SMScript s = Script();
		Assert.Equal(8, s.Eval("Tools.Twice(4)"));
		// Two Points passed on an instance call are expected to reach the static Add(a, b).
		Assert.Equal("(4, 6)", s.Eval("new Point(0, 0).Add(new Point(1, 2), new Point(3, 4)).ToString()"));
	}

	[Fact]
	public void GenericTypesAndMethods()
	{
		SMScript s = Script();
		// The leading argument String is expected to close List over String, as FindType maps
		// String to System.String.
		Assert.Equal(true, s.Eval("var l = new List(String); l.Add('a'); l.Contains('a')"));
		Assert.Equal(true, s.Eval("var d = new Dictionary(String, Point); d.Add('a', new Point(1, 2)); d.ContainsKey('a')"));
		// FindType maps Number to Double, so Echo returns the double 2.5.
		Assert.Equal(2.5, s.Eval("new Point(0, 0).Echo(Number, 2.5)"));
	}

	[Fact]
	public void FunctionsBecomeDelegates()
	{
		SMScript s = Script();
		// X is 3, so the function turned into Func<int, int> returns 30.
		Assert.Equal(30, s.Eval("new Point(3, 4).Apply(function (x) { return x * 10 })"));
		Assert.Equal(2, s.Eval("new Func(Number, Number, function (x) { return x + 1 }).Invoke(1)"));
	}

	[Fact]
	public void ErrorsReachTheScript()
	{
		SMScript s = Script();
		var message = (String)s.Eval("var p = new Point(3, 4); try { p.Add('x', 'y', 'z') } catch (e) { e.message }");
		Assert.Contains("Point", message);
		Assert.Contains("Add", message);
		// No constructor takes three numbers, so the error reads Point.Point: no constructor fits.
		Assert.Contains("Point", (String)s.Eval("try { new Point(1, 2, 3) } catch (e) { e.message }"));
		Assert.Contains("bad", (String)s.Eval("try { p.Fail() } catch (e) { e.message }"));
		// When uncaught, the exception makes Eval return null and reaches OnScriptError unwrapped
		// from TargetInvocationException.
		Assert.Null(s.Eval("p.Fail()"));
		Assert.Contains("InvalidOperationException: bad", error);
	}

	[Fact]
	public void FieldsAndProperties()
	{
		SMScript s = Script();
		Assert.Equal(10, s.Eval("var p = new Point(3, 4); p.X = 10; p.X"));
		// The string '7' is converted by ChangeType before the setter stores it.
		Assert.Equal(7, s.Eval("p.X = '7'; p.X"));
		Assert.Equal(5, s.Eval("p.Y = 5; p.Y"));
		Assert.Equal(3, s.Eval("Point.Count = 3; Point.Count"));
		Assert.Equal("x", s.Eval("Point.Label = 'x'; Point.Label"));
		Assert.Equal(1, s.Eval("var l = new List(String); l.Add('a'); l.Count"));
	}

	[Fact]
	public void FunctionHandlesEvent()
	{
		SMScript s = Script();
		// Assigning the function adds it as a Moved handler, which Move(5) raises with 5.
		Assert.Equal(5, s.Eval("var seen; var p = new Point(3, 4); p.Moved = function (x) { seen = x }; p.Move(5); seen"));
	}

	[Fact]
	public void RefusedValueIsReported()
	{
		SMScript s = Script();
		var message = (String)s.Eval("var p = new Point(3, 4); try { p.X = 'abc' } catch (e) { e.message }");
		// 'abc' cannot become Int32, so Setter reports Point.X: the value does not fit Int32.
		Assert.Contains("Point.X", message);
	}
}

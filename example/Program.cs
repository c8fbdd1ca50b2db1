/*
 * Exposes Point to JavaScript and evaluates each line in one script, printing what Eval converts
 * back. Failures reach OnScriptError, and since all lines share one global object, the p defined
 * on one line is still there on the next.
 */
using System;
using smnetjs;

var runtime = new SMRuntime();
runtime.OnScriptError += (script, message) => Console.WriteLine(script.Name + ": " + message);
runtime.Embed(typeof(Point));

SMScript s = runtime.InitScript("example");
foreach (String line in new[]
{
	"1 + 2",
	"'héllo' + ' wörld'",
	"var p = new Point(3, 4); p.Add(new Point(1, 1)).ToString()",
	"p.X = 10; p.X",
	"p.Scale(2).ToString()",
	"p.Scale('x')",
})
{
	Console.WriteLine(line + " => " + s.Eval(line));
}

public class Point
{
	public int X { get; set; }
	public int Y;

	public Point(int x, int y)
	{
		X = x;
		Y = y;
	}

	public Point Add(Point p)
	{
		return new Point(X + p.X, Y + p.Y);
	}

	public Point Scale(int factor)
	{
		return new Point(X * factor, Y * factor);
	}

	public override String ToString()
	{
		return "(" + X + ", " + Y + ")";
	}
}

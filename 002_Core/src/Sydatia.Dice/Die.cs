/*
 * Models a six-sided die (the cube kind) that holds a value and animates a throw onto it. Dice
 * with the same style id share one renderer, created under a lock. The constructor and Set pose
 * the die still with its value facing the viewer. RollTo records the value at once and starts a
 * random throw from a start time. Tick must then be called with later times to update the shown
 * pose and bounce height until Duration has passed. Render draws the pose that Tick last produced.
 */
using System.Drawing;

namespace Sydatia.Dice;

public sealed class Die
{
	/// <summary>
	/// Length of a throw, in the same units as the now values passed to RollTo and Tick.
	/// </summary>
	public const double Duration = 1300;

	private enum Throw { Spin, Tumble, Top }
	private static readonly DieKind Kind = DieKind.All[1];
	private static readonly Dictionary<string, DieRenderer> Renderers = [];

	private readonly Random rng;

	private readonly DieRenderer renderer;

	private M3 orient, shown;
	private double hop;
	private Anim? anim;

	public static DieStyle[] Styles => DieRenderer.Styles;
	public int Value { get; private set; }
	public bool Rolling => anim != null;

	public Die(int value, int style = 0, int seed = 0)
	{
		rng = seed == 0 ? new Random() : new Random(seed);
		var config = Styles[Math.Clamp(style, 0, Styles.Length - 1)];
		// Locking the shared dictionary keeps two dice built at the same time from creating two
		// renderers for one style.
		lock (Renderers)
			if (!Renderers.TryGetValue(config.Id, out renderer!))
			{
				renderer = new DieRenderer { Pips = true };
				renderer.SetStyle(config); renderer.SetKind(Kind);
				Renderers[config.Id] = renderer;
			}
		Set(value);
	}

	/// <summary>
	/// Clamps the value to 1..6 and finds the face with that label, so 9 maps to the face labelled
	/// 6.
	/// </summary>
	private static int FaceOf(int v) => Array.IndexOf(Kind.Label, Math.Clamp(v, 1, 6));

	public void Set(int value)
	{
		Value = value;
		anim = null;
		hop = 0;
		orient = shown = DieRenderer.ViewOf(Kind) * Kind.ToFront[FaceOf(value)];
	}

	/// <summary>
	/// Start a randomly chosen throw that lands on <paramref name="value"/>; a throw still
	/// in progress is continued from the pose shown now.
	/// </summary>
	public void RollTo(int value, double now)
	{
		Value = value;
		if (anim != null)
			orient = shown;
		var kind = (Throw)rng.Next(3);
		var end = Kind.ToFront[FaceOf(value)];
		var view = DieRenderer.ViewOf(Kind);
		// The rotation from the pose to End, with the view taken out. At t = 0 Tick rebuilds
		// exactly orient, so the throw starts without a jump.
		var (axis, angle) = (view.T * orient * end.T).AxisAngle(); var wind = rng.Next(2) == 1 ? 1.0 : -1;
		Anim a = new() { Kind = kind, Axis = axis, Angle = angle, End = end, T0 = now };
		switch (kind)
		{
			case Throw.Spin:
				// Only whole turns are added, so the start and end poses stay the same.
				a.Angle += wind * 4 * Math.PI;
				break;
			case Throw.Tumble:
				a.Angle += wind * 2 * Math.PI;
				var tilt = V3.Cross(axis, new V3(0.3, 1, 0.2)).Norm();
				a.Axis2 = M3.RotAxis(axis, rng.Next(360) * Math.PI / 180) * tilt;
				a.Angle2 = (rng.Next(2) == 1 ? 1.0 : -1) * 2 * Math.PI;
				break;
			case Throw.Top:
				a.Angle2 = wind * 6 * Math.PI;
				break;
		}
		anim = a;
	}

	/// <summary>Advance to <paramref name="now"/>; true while the die is still turning.</summary>
	public bool Tick(double now)
	{
		// An ease-out curve going from 0 to 1. The factor 1 - Out shrinks each remaining angle to
		// zero at t = 1, which lands the die on End.
		static double Out(double x, double p) => 1 - Math.Pow(1 - Math.Clamp(x, 0, 1), p);
		if (anim is not { } a)
			return false;
		var t = Math.Clamp((now - a.T0) / Duration, 0.0, 1.0);
		var view = DieRenderer.ViewOf(Kind);
		switch (a.Kind)
		{
			case Throw.Spin:
				shown = view * M3.RotAxis(a.Axis, a.Angle * (1 - Out(t, 3))) * a.End;
				hop = Math.Abs(Math.Sin(2.5 * Math.PI * t)) * Math.Pow(1 - t, 1.3);
				break;
			case Throw.Tumble:
				shown = view * M3.RotAxis(a.Axis, a.Angle * (1 - Out(t, 2.4))) * M3.RotAxis(a.Axis2, a.Angle2 * (1 - Out(t, 3.5))) * a.End;
				hop = t < 0.5 ? Math.Sin(Math.PI * 2 * t) : 0.5 * Math.Abs(Math.Sin(4 * Math.PI * (t - 0.5))) * (1 - t);
				break;
			case Throw.Top:
				shown = view * M3.RotY(a.Angle2 * (1 - Out(t, 2))) * M3.RotAxis(a.Axis, a.Angle * (1 - Out(t, 1.6))) * a.End;
				hop = t < 0.25 ? 0.4 * Math.Sin(4 * Math.PI * t) : t > 0.8 ? 0.1 * Math.Sin(5 * Math.PI * (t - 0.8)) : 0;
				break;
		}
		hop *= 0.5;
		if (t >= 1)
		{
			// Storing the final pose lets a later RollTo start from it.
			orient = shown;
			hop = 0;
			anim = null;
		}
		return anim != null;
	}

	public unsafe void Render(uint* px, int w, int h, double size)
	{
		// The renderer is shared by dice of the same style, so drawing is serialised.
		lock (renderer)
			renderer.Render(px, w, h, size, shown, hop);
	}

	private struct Anim
	{
		public Throw Kind;
		public V3 Axis, Axis2;
		public double Angle, Angle2, T0;
		public M3 End;
	}
}

public sealed record DieStyle(string Id, string Name, Color Body, Color Ink, double Grain);

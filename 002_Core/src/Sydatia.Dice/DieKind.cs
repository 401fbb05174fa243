using System.Linq;

namespace Sydatia.Dice;

/// <summary>
/// A convex die body built from its face normals: its corners, a frame per face that
/// <see cref="ToFront"/> turns towards the viewer, the face labels, and a ray hit against
/// the body with its edges smoothed by log-sum-exp. <see cref="All"/> holds d4 to d20 and
/// a cube standing in for the d100.
/// </summary>
public sealed class DieKind
{
	public readonly string Id;
	public readonly int Sides;
	public readonly bool Cube;
	public readonly V3[] N;
	public readonly V3[] U, V;
	public readonly V3[] C;
	public readonly double[] D;
	public readonly M3[] ToFront;
	public readonly int[] Label;
	/// <summary>Corners of the body.</summary>
	public readonly V3[] Verts;
	/// <summary>Diameter of the largest circle that fits inside every face.</summary>
	public readonly double W;
	/// <summary>Circumradius bound for the ray's entry test, padded.</summary>
	public readonly double Bound;
	/// <summary>Lowest point, for resting the die on a flat surface.</summary>
	public readonly double Floor;
	public readonly int Tex;

	#region Convex bodies

	/// <summary>
	/// Edge smoothing strength; 0 gives hard edges and disables blending in Surface and Hit.
	/// </summary>
	private readonly double sharp;
	private static readonly double PHI = (1 + Math.Sqrt(5)) / 2;

	/// <summary>
	/// Row 2 of each entry is the face normal, and rows 0 and 1 are that face's U and V axes.
	/// </summary>
	private static readonly M3[] CUBE_FRONT =
	[
		M3.RotY(0),
		M3.RotY(Math.PI),
		M3.RotY(-Math.PI / 2),
		M3.RotY(Math.PI / 2),
		M3.RotX(Math.PI / 2),
		M3.RotX(-Math.PI / 2),
	];

	private DieKind(int sides, IEnumerable<V3> normals,
		double radius, double sharp, M3[]? front = null)
	{
		Id = "d" + sides;
		Sides = sides;
		this.sharp = sharp;
		Cube = front != null;
		N = [.. normals.Select(n => n.Norm())];
		var faces = N.Length;
		D = [.. Enumerable.Repeat(1.0, faces)];

		var m = new List<V3>();
		// Corners come from every triple of planes. A point outside any plane is dropped, and one
		// within 1e-6 of a kept point is skipped. This matters where more than three faces meet,
		// as in the d8.
		for (var a = 0; a < faces; a++)
			for (var b = a + 1; b < faces; b++)
				for (var c = b + 1; c < faces; c++)
				{
					var cr = V3.Cross(N[b], N[c]);
					var den = V3.Dot(N[a], cr);
					if (Math.Abs(den) < 1e-9)
						continue;
					// Intersection of the three planes N·p = D, solved by Cramer's rule.
					var p = (cr * D[a] + V3.Cross(N[c], N[a]) * D[b] + V3.Cross(N[a], N[b]) * D[c]) * (1 / den);
					var inside = true; for (var k = 0; k < faces; k++) inside = inside && V3.Dot(N[k], p) <= D[k] + 1e-7;
					if (inside && m.All(q => (q - p).Length > 1e-6))
						m.Add(p);
				}
		// Scales so the farthest corner lies at radius; plane offsets scale with it.
		var scale = radius / m.Max(v => v.Length);
		for (var i = 0; i < faces; i++)
			D[i] *= scale;
		Verts = [.. m.Select(v => v * scale)];
		Bound = radius + 0.005;

		U = new V3[faces]; V = new V3[faces]; C = new V3[faces]; ToFront = new M3[faces];
		var inradius = double.MaxValue;
		for (var i = 0; i < faces; i++)
		{
			// A face's corners are those lying on its plane within 1e-6.
			V3[] vs = [.. Verts.Where(v => Math.Abs(V3.Dot(N[i], v) - D[i]) < 1e-6)];
			C[i] = vs.Aggregate(new V3(), (s, v) => s + v) * (1.0 / vs.Length);
			if (front != null)
			{
				U[i] = front[i].R0;
				V[i] = front[i].R1;
			}
			else
			{
				// V points to the corner farthest from the centre. Ties go to lower Y, then lower
				// X, and rounding makes equal distances compare equal, so the frame is always the
				// same.
				var top = vs.OrderByDescending(v => Math.Round((v - C[i]).Length, 6)).ThenBy(v => Math.Round(v.Y, 6)).ThenBy(v => v.X).First();
				V[i] = (top - C[i]).Norm();
				U[i] = V3.Cross(V[i], N[i]);
			}
			ToFront[i] = new M3(U[i], V[i], N[i]);
			// Sorting corners by angle around the centre makes consecutive entries share an edge.
			var ring = vs.OrderBy(v => Math.Atan2(V3.Dot(v - C[i], V[i]), V3.Dot(v - C[i], U[i]))).ToArray();
			for (var k = 0; k < ring.Length; k++)
			{
				var e = (ring[(k + 1) % ring.Length] - ring[k]).Norm();
				// pr is the perpendicular from the centre to this edge's line. The smallest over
				// all faces is the inradius.
				var t = C[i] - ring[k]; var pr = t - e * V3.Dot(t, e);
				inradius = Math.Min(inradius, pr.Length);
			}
		}
		W = 2 * inradius;
		Tex = W > 0.7 ? 512 : 256;
		Floor = Verts.Min(FrontHeight);
		Label = new int[faces];
		// Random kinds, such as the d100 cube with 100 > 6 faces, leave every label 0.
		if (Random)
			return;
		var lbl = 1;
		// Opposite faces sum to sides+1, e.g. on the d6 1/6, 2/5 and 3/4. Faces with no opposite,
		// as on the d4, are numbered in order.
		for (var i = 0; i < faces; i++)
			if (Label[i] == 0)
			{
				Label[i] = lbl;
				var opp = Array.FindIndex(N, n => V3.Dot(n, N[i]) < -0.999);
				if (opp >= 0 && Label[opp] == 0)
					Label[opp] = sides + 1 - lbl;
				lbl++;
			}
	}

	/// <summary>
	/// The face whose plane lies nearest outside <paramref name="p"/>, and the normal there
	/// blended with the normals of the planes close to it.
	/// </summary>
	public (int Face, V3 Point) Surface(V3 p)
	{
		var top = double.MinValue; var t = 0;
		Span<double> g = stackalloc double[N.Length];
		for (var i = 0; i < g.Length; i++)
		{
			g[i] = V3.Dot(N[i], p) - D[i];
			if (g[i] > top)
			{
				top = g[i];
				t = i;
			}
		}
		var w = default(V3);
		for (var i = 0; i < g.Length; i++)
		{
			// Planes more than 12/sharp below the top one are ignored.
			var e = (g[i] - top) * sharp;
			if (sharp > 0 && e > -12 && i != t)
				w += N[i] * Math.Exp(e);
		}
		return (t, (w + N[t]).Norm());
	}

	/// <summary>Distance from <paramref name="ro"/> to each face plane along its normal.</summary>
	public double[] Gaps(V3 ro)
	{
		var g = new double[N.Length];
		for (var i = 0; i < g.Length; i++)
			g[i] = D[i] - V3.Dot(N[i], ro);
		return g;
	}

	/// <summary>
	/// Distance along <paramref name="rd"/> to the smoothed surface, or -1 on a miss: the ray
	/// is clipped to the face planes, then marched on the log-sum-exp of the plane distances.
	/// </summary>
	public double Hit(V3 rd, double[] gap)
	{
		var faces = N.Length;
		Span<double> m = stackalloc double[faces];
		var tn = double.MinValue; var tf = double.MaxValue;
		for (var i = 0; i < faces; i++)
		{
			var den = m[i] = V3.Dot(N[i], rd);
			// A ray parallel to a plane misses if it starts outside that plane.
			if (Math.Abs(den) < 1e-12)
			{
				if (gap[i] < 0)
					return -1;
				continue;
			}
			var t = gap[i] / den;
			if (den < 0)
			{
				if (t > tn)
					tn = t;
			}
			else if (t < tf)
				tf = t;
		}
		// The slab is empty or lies wholly behind the origin.
		if (tn > tf || tf < 0)
			return -1;
		var u = Math.Max(tn, 0.0);
		// Sphere-trace at most 48 steps, never past the far plane.
		for (var it = 0; it < 48 && u <= tf; it++)
		{
			var top = double.MinValue;
			for (var i = 0; i < faces; i++)
			{
				var s = u * m[i] - gap[i];
				if (s > top)
					top = s;
			}
			var sum = 0.0;
			for (var i = 0; i < faces; i++)
			{
				var e = (u * m[i] - gap[i] - top) * sharp;
				if (e > -12 && e < 0)
					sum += Math.Exp(e);
			}
			// The sum==0 branch avoids 0/0 when sharp is 0.
			var r = sum == 0 ? top : top + Math.Log(1 + sum) / sharp;
			if (r < 0.0002)
				return u;
			u += r;
		}
		return -1;
	}

	#endregion

	#region Construction

	/// <summary>
	/// Zero coordinates are not doubled: Signs(1,1,1) gives 8 normals and Signs(0,1,PHI) gives 4.
	/// </summary>
	private static IEnumerable<V3> Signs(double x, double y, double z)
	{
		foreach (var sx in x == 0 ? new[] { 1 } : new[] { 1, -1 })
			foreach (var sy in y == 0 ? new[] { 1 } : new[] { 1, -1 })
				foreach (var sz in z == 0 ? new[] { 1 } : new[] { 1, -1 })
					yield return new V3(sx * x, sy * y, sz * z);
	}

	/// <summary>
	/// Adds the two cyclic shifts, so Cyclic(0,1,PHI) gives the d12's 12 faces and the d20 gets
	/// 8+12.
	/// </summary>
	private static IEnumerable<V3> Cyclic(double x, double y, double z) =>
		Signs(x, y, z).Concat(Signs(z, x, y)).Concat(Signs(y, z, x));

	/// <summary>A cube that stands for a die with <paramref name="sides"/> sides.</summary>
	private static DieKind CubeOf(int sides) => new(sides,
		CUBE_FRONT.Select(m => m.R2),
		Math.Sqrt(3) / 2, 0, CUBE_FRONT);

	/// <summary>
	/// Face normals of the pentagonal trapezohedron, tilted alternately up and down.
	/// </summary>
	private static IEnumerable<V3> D10()
	{
		double tilt = 0.6894050545377601, x = Math.Cos(tilt);
		for (var k = 0; k < 10; k++)
		{
			double a = k * Math.PI / 5, h = k % 2 == 0 ? 1 : -1;
			yield return new V3(x * Math.Cos(a), h * Math.Sin(tilt), x * Math.Sin(a));
		}
	}

	/// <summary>
	/// Die depends on All[1] being the six-sided cube, and Default on the last entry.
	/// </summary>
	public static readonly DieKind[] All =
	[
		new(4, [new V3(1, 1, 1), new V3(1, -1, -1), new V3(-1, 1, -1), new V3(-1, -1, 1)], 0.95, 60),
		CubeOf(6),
		new(8, Signs(1, 1, 1), 0.86, 80),
		new(10, D10(), 0.86, 110),
		new(12, Cyclic(0, 1, PHI), 0.84, 130),
		new(20, Signs(1, 1, 1).Concat(Cyclic(0, 1 / PHI, PHI)), 0.86, 160),
		CubeOf(100),
	];

	public static readonly DieKind Default = All[^1];

	#endregion

	public bool Random => Sides > Faces;

	public int Faces => N.Length;

	public string Name => "d" + Sides;

	/// <summary>Height of a vertex in the frame of the first face.</summary>
	private double FrontHeight(V3 v) => (ToFront[0] * v).Y;
}

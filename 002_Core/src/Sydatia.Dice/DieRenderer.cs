/*
 * Ray-casts one die, a rounded cube or another polyhedron, into a caller's 32-bit pixel buffer,
 * with its engraved labels, its grain and a floor shadow. The constructor prefilters four
 * environment maps and builds a random grain layer. SetStyle bakes body colour and grain into a
 * mip chain, and SetKind, with SetNumbers, draws each face's label into a mask that Engrave turns
 * into ink, depth and slope mips. Render reads kind, masks, body and ink, so it needs SetKind,
 * SetStyle and, for a Random kind, an explicit SetNumbers first. Render then shades each pixel
 * inside the union of die, blob and shadow bounds, row by row in parallel, and returns that
 * rectangle.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Sydatia.Dice;

/// <summary>
/// Instance fields are written only by SetStyle, SetKind and SetNumbers, and the parallel rows of
/// Render only read them.
/// </summary>
public sealed class DieRenderer {
    // Cube normals: the gradient of x^24 + y^24 + z^24, which rounds the edges instead of cutting them.
    static double Pow23(double x) { var x2 = x * x; var x4 = x2 * x2; return x4 * x4 * (x4 * x4) * x4 * x2 * x; }

    /// <summary>
    /// SetStyle reads Body, Ink and Grain from the chosen entry.
    /// </summary>
    public static readonly DieStyle[] Styles = {
        new DieStyle("classic", "Кость", ColorTranslator.FromHtml("#efeadf"), ColorTranslator.FromHtml("#2a241f"), 1.0),
        new DieStyle("poker",  "Покер",  ColorTranslator.FromHtml("#2c5443"), ColorTranslator.FromHtml("#d9bf86"), 0.35),
        new DieStyle("casino", "Казино", ColorTranslator.FromHtml("#7a2a2b"), ColorTranslator.FromHtml("#efe6d6"), 0.35),
    };

    public const double SIZE = 104;
    /// <summary>
    /// The eye sits at (0, 0, DIST) looking down −Z, and every projection in Render scales a point
    /// by k·DIST/(DIST − z).
    /// </summary>
    public const double DIST = 6.7;

    /// <summary>
    /// TILT is π/9 (20°) about X. Render applies it to the floor, the key light and the hop offset
    /// regardless of the orientation m it is given.
    /// </summary>
    public static readonly M3 TILT = M3.RotX(Math.PI / 9);
    public static readonly M3 VIEW = TILT * M3.RotY(-26 * Math.PI / 180);
    /// <summary>
    /// Non-cube kinds get a gentler default pose of 10° about X and −12° about Y.
    /// </summary>
    static readonly M3 VIEW_POLY = M3.RotX(Math.PI / 18) * M3.RotY(-Math.PI / 15);
    public static M3 ViewOf(DieKind k) => k.Cube ? VIEW : VIEW_POLY;

    const double RAD = 0.06;  // clear-coat / inside-corner radius
    /// <summary>
    /// Half extent of the cube's flat core. Box adds a 0.06 rounding around it, so the outer
    /// surface reaches 0.5, and Render measures hop in this unit.
    /// </summary>
    const double HALF = 0.44;
    const int TEX = 512;
    /// <summary>
    /// Five levels take a 512 texture down to 32, so Mips and Engrave need sizes divisible by 16.
    /// </summary>
    const int LEVELS = 5;

    static readonly int[] FACE_OF = new int[6];
    /// <summary>
    /// The static constructor runs after every static field initializer, so KEY_W, KEY_J, toLin and
    /// toSrgb already exist here even though they are declared below.
    /// </summary>
    static DieRenderer() {
        var outward = new[] { new V3(1, 0, 0), new V3(-1, 0, 0), new V3(0, 1, 0), new V3(0, -1, 0), new V3(0, 0, 1), new V3(0, 0, -1) };
        var def = DieKind.Default;
        // Maps each axis direction (+X, −X, +Y, −Y, +Z, −Z) to the Default kind's face whose
        // normal lies within the 0.9 dot of it. Shade uses this to turn the dominant axis of a hit
        // into a face index.
        for (var t = 0; t < 6; t++) for (var d = 0; d < 6; d++) if (V3.Dot(def.N[t], outward[d]) > 0.9) FACE_OF[d] = t;
        var (u, v) = Basis(KEY_W);
        // Four directions are offset 0.035 from KEY_W at 45°, 135°, 225° and 315° around it.
        // Render pairs KEY_J[s] with subsample s, so the four samples of a pixel see slightly
        // different lights.
        for (var i = 0; i < 4; i++) {
            var a = (i + 0.5) * Math.PI / 2;
            KEY_J[i] = (KEY_W + u * (0.035 * Math.Cos(a)) + v * (0.035 * Math.Sin(a))).Norm();
        }
        // 4097 entries let Out index c·4096 for c = 1 without overflow.
        for (var i = 0; i < 256; i++) toLin[i] = (float)SrgbToLin(i / 255.0);
        for (var i = 0; i <= 4096; i++) toSrgb[i] = (byte)Math.Round(LinToSrgb(i / 4096.0) * 255);
    }

    // The environment: a bright soft box, the table below and the room all around.
    static V3 Lin(string hex) { var c = ColorTranslator.FromHtml(hex); return new V3(SrgbToLin(c.R / 255.0), SrgbToLin(c.G / 255.0), SrgbToLin(c.B / 255.0)); }
    /// <summary>
    /// These are linear radiances. The soft box at 3.2 far outweighs the room's 0.3-scaled and the
    /// table's 0.25-scaled greys, so it dominates reflections.
    /// </summary>
    static readonly V3 ROOM = Lin("#e4e2de") * 0.3, SOFTBOX = new(3.2, 3.2, 3.2), TABLE = Lin("#c9c2b6") * 0.25;
    /// <summary>
    /// Shade blends these by normal height as a hemispheric fill.
    /// </summary>
    static readonly V3 SKY = new(1, 1, 1), GROUND = Lin("#c9c2b6");
    const double KEY = 1.2;
    const double EXPOSURE = 0.85;
    /// <summary>
    /// The soft box centre faces the origin. SOFT_N points from the box back to the origin, and E1
    /// and E2 span its 16×16 square.
    /// </summary>
    static readonly V3 SOFT_POS = new(-6, 4, 9);
    static readonly double SOFT_D = SOFT_POS.Length;
    static readonly V3 SOFT_N = -SOFT_POS * (1 / SOFT_D);
    static readonly V3 SOFT_E1 = V3.Cross(new V3(0, 1, 0), SOFT_N).Norm(), SOFT_E2 = V3.Cross(SOFT_N, SOFT_E1);

    // Key light: its direction, the same seen through the tilt, and four jittered rays for a soft shadow.
    static readonly V3 KEY_W = new V3(-1.5, 3, 4).Norm();
    /// <summary>
    /// Shade compares this with normals already rotated into the tilted view, so the light must be
    /// in the same space.
    /// </summary>
    static readonly V3 KEY_V = TILT * KEY_W;
    static readonly V3[] KEY_J = new V3[4];

    /// <summary>
    /// Returns the radiance seen along unit direction d from the origin. n &lt; 0 means d heads
    /// toward the box plane, which d·(−SOFT_D/n) reaches. Otherwise a downward ray meets the y = −8
    /// table inside a 40×40 square; for example, d = (0, −1, 0) lands at (0, −8, 0) and returns
    /// TABLE.
    /// </summary>
    static V3 Env(V3 d) {
        var n = V3.Dot(d, SOFT_N);
        if (n < 0) {
            var p = d * (-SOFT_D / n) - SOFT_POS;
            if (Math.Abs(V3.Dot(p, SOFT_E1)) < 8 && Math.Abs(V3.Dot(p, SOFT_E2)) < 8) return SOFTBOX;
        }
        if (d.Y < 0) { var p = d * (-8 / d.Y); if (Math.Abs(p.X) < 20 && Math.Abs(p.Z) < 20) return TABLE; }
        return ROOM;
    }

    /// <summary>
    /// Radical inverse of i in base b, which mirrors its digits behind the point. For Radical(6,
    /// 2), 110 in binary becomes 0.011, which is 0.375, and Radical(0, b) is 0.
    /// </summary>
    static double Radical(int i, int b) { double r = 0, f = 1.0 / b; for (; i > 0; i /= b, f /= b) r += f * (i % b); return r; }
    /// <summary>
    /// Crosses with X instead of Y when n is nearly vertical, so the cross product never collapses
    /// to zero.
    /// </summary>
    static (V3 U, V3 V) Basis(V3 n) { var u = V3.Cross(Math.Abs(n.Y) < 0.999 ? new V3(0, 1, 0) : new V3(1, 0, 0), n).Norm(); return (u, V3.Cross(n, u)); }

    // Prefiltered environment: the split-sum's first integral, done once per texel of the map rather than per pixel.
    static V3 Prefilter(V3 n, double rough, int count) {
        V3 sum = default; double w = 0;
        // a is alpha squared, with alpha = rough².
        var a = Math.Pow(rough, 4);
        var (N0, N1) = Basis(n);
        for (var i = 0; i < count; i++) {
            // The bases 3 and 5 drive a Box–Muller offset of the normal (sigma about 0.08), which
            // softens the map beyond the lobe itself.
            var u1 = Math.Max(1e-6, Radical(i + 1, 3));
            var u0 = Radical(i + 1, 5);
            var blur = Math.Sqrt(-2 * Math.Log(u1)) * 0.08;
            var hn = (n + N0 * (blur * Math.Cos(2 * Math.PI * u0)) + N1 * (blur * Math.Sin(2 * Math.PI * u0))).Norm();
            var (u, v) = Basis(hn);
            var u1b = (i + 0.5) / count;
            var v1 = Radical(i, 2);
            var phi = 2 * Math.PI * u1b;
            // GGX inverse CDF for cos θh. With rough 0.45 (a ≈ 0.041) and v1 = 0.5, this gives
            // sqrt(0.5/0.52) ≈ 0.98, about 11.5°.
            var c2 = Math.Sqrt((1 - v1) / (1 + (a - 1) * v1));
            var s = Math.Sqrt(1 - c2 * c2);
            var hv = u * (s * Math.Cos(phi)) + v * (s * Math.Sin(phi)) + hn * c2;
            // Reflects the normal, taken as the view direction, about the sampled half-vector.
            // Samples below the horizon are dropped, and n·l weights the rest.
            var l = hv * (2 * V3.Dot(hn, hv)) - hn;
            var nl = V3.Dot(hn, l);
            if (nl <= 0) continue;
            sum += Env(l) * nl; w += nl;
        }
        return sum * (1 / w);
    }

    /// <summary>
    /// The r = √v1 and z = √(1 − v1) mapping is cosine-weighted. A plain average of Env therefore
    /// already equals the cosine-weighted mean, with no π factor.
    /// </summary>
    static V3 Irradiance(V3 n, int count) {
        V3 sum = default;
        var (u, v) = Basis(n);
        for (var i = 0; i < count; i++) {
            var u1 = (i + 0.5) / count;
            var v1 = Radical(i, 2);
            var r = Math.Sqrt(v1);
            var phi = 2 * Math.PI * u1;
            var d = u * (r * Math.Cos(phi)) + v * (r * Math.Sin(phi)) + n * Math.Sqrt(1 - v1);
            sum += Env(d);
        }
        return sum * (1.0 / count);
    }

    static double SrgbToLin(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    static double LinToSrgb(double c) => c <= 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
    /// <summary>
    /// coatEnv, bodyEnv and inkEnv are prefiltered at the roughness Shade uses for each layer (RAD,
    /// 0.45 and 0.8). diffEnv holds the irradiance.
    /// </summary>
    readonly EnvMap coatEnv, bodyEnv, inkEnv, diffEnv;

    // Grain: speckles and blotches over the body, premultiplied colour with coverage in the fourth channel.
    readonly byte[] grain = new byte[TEX * TEX * 4];

    public DieRenderer() {
        // Each EnvMap evaluates its function once per texel in parallel, so coatEnv alone costs
        // 128·64·192 Env lookups per instance.
        coatEnv = new(128, 64, n => Prefilter(n, RAD, 192));
        bodyEnv = new(64, 32, n => Prefilter(n, 0.45, 192));
        inkEnv = new(32, 16, n => Prefilter(n, 0.8, 256));
        diffEnv = new(32, 16, n => Irradiance(n, 256));

        // The generator is unseeded, so every instance gets its own grain.
        var rnd = new Random();
        var layer = new float[TEX * TEX * 4];
        for (var i = 0; i < TEX * TEX; i++) {
            // Each texel gets coverage in [0, 10/255). Its premultiplied colour is either 0, a
            // dark speck, or equal to the coverage, a white one.
            var sign = rnd.NextDouble() < 0.5 ? 0f : 1f;
            var mag = (float)(rnd.NextDouble() * 10.0 / 255.0);
            layer[i * 4 + 0] = layer[i * 4 + 1] = layer[i * 4 + 2] = sign * mag;
            layer[i * 4 + 3] = mag;
        }
        // Fourteen blotches with radii of 15–45% of TEX, brown or near-white, are composited
        // "over" with alpha 0.06 at the centre falling linearly to 0 at the rim. The modulo wraps
        // them, so the layer tiles.
        for (var s = 0; s < 14; s++) {
            var cx = rnd.NextDouble() * TEX; var cy = rnd.NextDouble() * TEX;
            var r = TEX * (0.15 + rnd.NextDouble() * 0.3);
            var col = rnd.NextDouble() < 0.5 ? new V3(150, 120, 80) : new V3(255, 255, 250);
            for (var y = (int)(cy - r); y <= (int)(cy + r); y++) for (var x = (int)(cx - r); x <= (int)(cx + r); x++) {
                var dist = Math.Sqrt((x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy)) / r;
                if (dist >= 1) continue;
                var a = (float)(0.06 * (1 - dist));
                var tx = ((x % TEX) + TEX) % TEX; var ty = ((y % TEX) + TEX) % TEX;
                var o = (ty * TEX + tx) * 4;
                layer[o + 0] = (float)(col.X / 255.0 * a + layer[o + 0] * (1f - a));
                layer[o + 1] = (float)(col.Y / 255.0 * a + layer[o + 1] * (1f - a));
                layer[o + 2] = (float)(col.Z / 255.0 * a + layer[o + 2] * (1f - a));
                layer[o + 3] = a + layer[o + 3] * (1f - a);
            }
        }
        for (var i = 0; i < layer.Length; i++) grain[i] = (byte)Math.Round(layer[i] * 255);
    }

    /// <summary>
    /// Ink and body stay in 0–255 sRGB and are mixed there, and Shade linearises only afterwards.
    /// For a body channel of 200 and a grain texel of 20/20 with Grain 0.35, 200·(1 − 0.0275) + 7
    /// gives 202.
    /// </summary>
    public void SetStyle(DieStyle s) {
        ink = new V3(s.Ink.R, s.Ink.G, s.Ink.B);
        var arr = new byte[TEX * TEX * 3];
        for (var i = 0; i < TEX * TEX; i++) {
            var mask = grain[i * 4 + 3] / 255.0 * s.Grain;
            arr[i * 3 + 0] = (byte)Math.Round(s.Body.R * (1 - mask) + grain[i * 4 + 0] * s.Grain);
            arr[i * 3 + 1] = (byte)Math.Round(s.Body.G * (1 - mask) + grain[i * 4 + 1] * s.Grain);
            arr[i * 3 + 2] = (byte)Math.Round(s.Body.B * (1 - mask) + grain[i * 4 + 2] * s.Grain);
        }
        body = Mips(arr, TEX, 3);
    }

    /// <summary>
    /// Level l is a 2×2 average of level l − 1, and the +2 rounds to nearest: (10 + 11 + 11 + 12 +
    /// 2)/4 = 11. Each level halves size, which must stay even through LEVELS − 1 halvings.
    /// </summary>
    static byte[][] Mips(byte[] top, int size, int ch) {
        var chain = new byte[LEVELS][];
        chain[0] = top;
        for (int l = 1, s = size / 2; l < LEVELS; l++, s /= 2) {
            var prev = chain[l - 1]; var cur = new byte[s * s * ch]; var prevSize = s * 2;
            for (var y = 0; y < s; y++) for (var x = 0; x < s; x++) for (var c = 0; c < ch; c++) {
                cur[(y * s + x) * ch + c] = (byte)((prev[(2 * y * prevSize + 2 * x) * ch + c] + prev[(2 * y * prevSize + 2 * x + 1) * ch + c]
                    + prev[((2 * y + 1) * prevSize + 2 * x) * ch + c] + prev[((2 * y + 1) * prevSize + 2 * x + 1) * ch + c] + 2) / 4);
            }
            chain[l] = cur;
        }
        return chain;
    }

    // Whether the number, turned 180 degrees, reads as another face value of the die (6 and 9, 16 and 91, ...).
    static bool FlipsTo(string text, int max) {
        var turn = new Dictionary<char, char> { ['0'] = '0', ['1'] = '1', ['6'] = '9', ['8'] = '8', ['9'] = '6' };
        if (!text.All(turn.ContainsKey)) return false;
        var flip = new string(text.Reverse().Select(c => turn[c]).ToArray());
        return flip != text && flip[0] != '0' && int.Parse(flip) is var n && n >= 1 && n <= max;
    }

    /// <summary>
    /// masks gets one slot per face, and those slots stay null until SetNumbers fills them. For a
    /// Random kind, Render therefore needs an explicit SetNumbers call first.
    /// </summary>
    public void SetKind(DieKind k) {
        kind = k;
        masks = new byte[k.Faces][][];
        if (!k.Random) SetNumbers(k.Label);
    }

    // Pips: a dot layout per value, scaled to the face texture.
    static void DrawPips(Graphics gr, int n, int tex) {
        // Pips sit on a 3×3 grid at 27%, 50% and 73% of the texture with radius 8.5%. Any value
        // other than 1–5 falls to the six-pip layout.
        var o = tex * 0.27f; var c = tex * 0.5f; var e = tex * 0.73f; var r = tex * 0.085f;
        var spots = n switch {
            1 => new[] { (c, c) },
            2 => new[] { (o, o), (e, e) },
            3 => new[] { (o, o), (c, c), (e, e) },
            4 => new[] { (o, o), (e, o), (o, e), (e, e) },
            5 => new[] { (o, o), (e, o), (c, c), (o, e), (e, e) },
            _ => new[] { (o, o), (e, o), (o, c), (e, c), (o, e), (e, e) },
        };
        foreach (var (x, y) in spots) gr.FillEllipse(Brushes.White, x - r, y - r, 2 * r, 2 * r);
    }

    // Each face's number or pips is drawn to an alpha mask and engraved into ink, depth and slope maps.
    static FontFamily? numFont;
    const double GROOVE = 10.0 / 1024.0; // face-fraction width of the groove around each numeral; rounded to whole pixels per size when passed in

    /// <summary>
    /// One bitmap is reused and cleared per face. Pips is read here, so changing it takes effect on
    /// the next call.
    /// </summary>
    public unsafe void SetNumbers(int[] nums) {
        numFont ??= Fonts.Family(new[] { "Segoe UI Semibold", "Segoe UI" });
        var tex = kind.Tex;
        using var bmp = new Bitmap(tex, tex, PixelFormat.Format32bppArgb);
        using var gr = Graphics.FromImage(bmp);
        gr.SmoothingMode = SmoothingMode.AntiAlias;
        for (var t = 0; t < kind.Faces; t++) {
            gr.Clear(Color.Transparent);
            var text = nums[t].ToString();
            GraphicsPath Path(float size) {
                var gp = new GraphicsPath(FillMode.Winding);
                gp.AddString(text, numFont!, 0, size, new PointF(0, 0), StringFormat.GenericTypographic);
                if (text.Contains('1')) AddFeet(gr, gp, text, size);
                return gp;
            }
            // With pips, the underline and the size fitting below are skipped.
            if (Pips) DrawPips(gr, nums[t], tex);
            else {
            // Text starts at 34% (cube) or 42% of the texture and is capped at 60% or 68% of its
            // width. With tex 256 on a cube, a 170-wide "20" rescales from 87 to 87·153.6/170 ≈
            // 78.6.
            var size = tex * (kind.Cube ? 0.34f : 0.42f);
            var full = tex * (kind.Cube ? 0.6f : 0.68f);
            var gp = Path(size);
            var b = gp.GetBounds();
            if (b.Width > full) {
                size *= full / b.Width;
                gp.Dispose(); gp = Path(size); b = gp.GetBounds();
            }
            // Centres the glyph box on the texture. b stays the pre-shift bounds, so tex/2 +
            // b.Height/2 below is the text's bottom.
            using (var shift = new Matrix()) { shift.Translate(tex / 2f - (b.X + b.Width / 2f), tex / 2f - (b.Y + b.Height / 2f)); gp.Transform(shift); }
            gr.FillPath(Brushes.White, gp);
            gp.Dispose();
            // An underline tells a number apart from the one it turns into upside down.
            if (FlipsTo(text, kind.Sides)) {
                // The bar is 70% of the text width and 5.5% of the size thick, and it sits 12% of
                // the size below the text.
                var w = b.Width * 0.7f; var h = size * 0.055f; var yBar = tex / 2f + b.Height / 2 + size * 0.12f;
                using var bar = Shapes.Round(new RectangleF(tex / 2f - w / 2, yBar, w, h), h / 2);
                gr.FillPath(Brushes.White, bar);
            }
            }
            var mask = new byte[tex * tex];
            var data = bmp.LockBits(new Rectangle(0, 0, tex, tex), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // Only the alpha byte, offset 3 of each 32-bit pixel, is kept, since everything is
            // drawn white.
            for (var y = 0; y < tex; y++) { var row = (byte*)data.Scan0 + y * data.Stride; for (var x = 0; x < tex; x++) mask[y * tex + x] = row[x * 4 + 3]; }
            bmp.UnlockBits(data);
            // The groove radius is in texels for this texture: tex 512 with kind.W 1 gives 5.
            masks[t] = Engrave(mask, tex, (int)Math.Round(GROOVE * tex / kind.W));
        }
    }

    // A short foot under every 1 in the number.
    static void AddFeet(Graphics gr, GraphicsPath p, string text, float size) {
        // Each foot is centred half of 0.13·size in from the lone "1" glyph's right edge, shifted
        // by that 1's measured offset within the text. The lone 1's own offset is subtracted, and
        // the foot's bottom is flush with the glyph's.
        using var font = new Font(numFont!, size, GraphicsUnit.Pixel);
        var box = new RectangleF(0, 0, size * 10, size * 2);
        float Left(string s, int at) {
            using var sf = new StringFormat(StringFormat.GenericTypographic);
            sf.SetMeasurableCharacterRanges(new[] { new CharacterRange(at, 1) });
            var regions = gr.MeasureCharacterRanges(s, font, box, sf);
            var x = regions[0].GetBounds(gr).X;
            foreach (var r in regions) r.Dispose();
            return x;
        }
        using var digit = new GraphicsPath(); digit.AddString("1", numFont!, 0, size, new PointF(0, 0), StringFormat.GenericTypographic);
        var db = digit.GetBounds();
        var w = size * 0.13f; var len = size * 0.32f; var t = size * 0.075f;
        var shift = Left("1", 0);
        for (var i = 0; i < text.Length; i++) if (text[i] == '1') {
            using var bar = Shapes.Round(new RectangleF(db.Right - w / 2 + Left(text, i) - shift - len / 2, db.Bottom - t, len, t), t * 0.3f);
            p.AddPath(bar, false);
        }
    }

    // Blurs the mask into a depth field and packs ink, depth and the two slopes of that depth for every mip level.
    static byte[][] Engrave(byte[] top, int tex, int radius) {
        var f = new float[tex * tex];
        for (var i = 0; i < f.Length; i++) f[i] = top[i] / 255f;
        // Two horizontal and vertical box passes spread the mask into a soft slope around every
        // stroke.
        for (var pass = 0; pass < 2; pass++) { BoxBlur(f, tex, radius, true); BoxBlur(f, tex, radius, false); }
        var deep = new byte[tex * tex];
        // Smoothstep of (f − 0.12)/0.7: blurred coverage below 0.12 is flat, and above 0.82 it is
        // full depth. For f = 0.47, s = 0.5, which gives 128.
        for (var i = 0; i < deep.Length; i++) { var s = Math.Clamp((f[i] - 0.12) / 0.7, 0, 1); deep[i] = (byte)Math.Round(255 * s * s * (3 - 2 * s)); }

        var cc = Mips(top, tex, 1);
        var elC = Mips(deep, tex, 1);
        var el = new byte[LEVELS][];
        // Slopes come from each level's own depth mip by clamped central difference, so they match
        // what that level shows. Dividing by 510 gives normalized depth per texel, stored as 128 +
        // 127·g in bytes 2 and 3.
        for (int l = 0, s = tex; l < LEVELS; l++, s /= 2) {
            var src = elC[l];
            var cur = el[l] = new byte[s * s * 4];
            for (var y = 0; y < s; y++) for (var x = 0; x < s; x++) {
                var o = y * s + x;
                var gx = (src[y * s + Math.Min(x + 1, s - 1)] - src[y * s + Math.Max(x - 1, 0)]) / 510.0;
                var gy = (src[Math.Min(y + 1, s - 1) * s + x] - src[Math.Max(y - 1, 0) * s + x]) / 510.0;
                cur[o * 4 + 0] = cc[l][o];
                cur[o * 4 + 1] = src[o];
                cur[o * 4 + 2] = (byte)Math.Clamp(Math.Round(128 + gx * 127), 1, 255);
                cur[o * 4 + 3] = (byte)Math.Clamp(Math.Round(128 + gy * 127), 1, 255);
            }
        }
        return el;
    }

    // Running-sum box blur of the given radius along rows or columns.
    static void BoxBlur(float[] a, int tex, int radius, bool horiz) {
        // Each line is copied to the stack first, so in-place writes never feed later sums. Lines
        // are independent, which lets them run in parallel.
        Parallel.For(0, tex, line => {
            Span<float> row = stackalloc float[tex];
            for (var i = 0; i < tex; i++) row[i] = a[horiz ? line * tex + i : i * tex + line];
            float s = 0; int c = 0;
            // s holds a running sum of c samples, adding the one radius ahead and dropping the one
            // leaving. It writes s/c, so fewer samples are averaged near the ends.
            for (int i = -radius, lo = -radius - 1; i < tex; i++, lo++) {
                if (i + radius < tex) { s += row[i + radius]; c++; }
                if (lo >= 0) { s -= row[lo]; c--; }
                if (i >= 0) a[horiz ? line * tex + i : i * tex + line] = s / c;
            }
        });
    }

    /// <summary>
    /// Ray against the rounded cube: a flat core of half extent HALF with radius √E = 0.06 edges.
    /// The slab test uses the outer ±0.5 box and returns −1 on a miss.
    /// </summary>
    static double Box(V3 ro, V3 rd) {
        const double H = HALF;
        double dirx = Math.Abs(rd.X) < 1e-12 ? 1e-12 : rd.X, diry = Math.Abs(rd.Y) < 1e-12 ? 1e-12 : rd.Y, dirz = Math.Abs(rd.Z) < 1e-12 ? 1e-12 : rd.Z;
        var ix = 1 / dirx; var iy = 1 / diry; var iz = 1 / dirz;
        var kx = Math.Abs(ix) * 0.5; var ky = Math.Abs(iy) * 0.5; var kz = Math.Abs(iz) * 0.5;
        var xx = ix * ro.X; var yy = iy * ro.Y; var zz = iz * ro.Z;
        var n = Math.Max(Math.Max(-xx - kx, -yy - ky), -zz - kz);
        var f = Math.Min(Math.Min(-xx + kx, -yy + ky), -zz + kz);
        if (n > f || f < 0) return -1;
        var t = n;
        void Edge(double a, double halfB, double c, double origin, double dir) {
            var d = halfB * halfB - a * c; if (d <= 0) return;
            d = (-halfB - Math.Sqrt(d)) / a;
            if (d > 0 && d < t && Math.Abs(origin + dir * d) < H) t = d;
        }
        double xt = ro.X + t * dirx, yt = ro.Y + t * diry, zt = ro.Z + t * dirz;
        // Folds the hit into the positive octant, so one corner sphere and three edge cylinders
        // cover all eight corners.
        var xs = xt < 0 ? -1.0 : 1; var ys = yt < 0 ? -1.0 : 1; var zs = zt < 0 ? -1.0 : 1;
        var ox = ro.X * xs; var oy = ro.Y * ys; var oz = ro.Z * zs;
        var dx = dirx * xs; var dy = diry * ys; var dz = dirz * zs;
        double jx = xt * xs - H, jy = yt * ys - H, jz = zt * zs - H;
        // If two coordinates are inside HALF, the slab hit lies on a flat face and stands.
        if (Math.Min(Math.Min(Math.Max(jx, jy), Math.Max(jy, jz)), Math.Max(jz, jx)) < 0) return t;
        double px = ox - H, py = oy - H, pz = oz - H;
        double dx2 = dx * dx, dy2 = dy * dy, dz2 = dz * dz;
        double px2 = px * px, py2 = py * py, pz2 = pz * pz;
        double pdx = px * dx, pdy = py * dy, pdz = pz * dz;
        const double E = 0.0036;
        t = 1e20;
        var cornerB = pdx + pdy + pdz;
        var cornerC = px2 + py2 + pz2 - E;
        // The corner sphere's quadratic takes the direction as unit length, which Render's
        // normalised rays give.
        var disc = cornerB * cornerB - cornerC; if (disc > 0) t = -cornerB - Math.Sqrt(disc);
        Edge(dy2 + dz2, pdy + pdz, py2 + pz2 - E, ox, dx);
        Edge(dz2 + dx2, pdz + pdx, pz2 + px2 - E, oy, dy);
        Edge(dx2 + dy2, pdx + pdy, px2 + py2 - E, oz, dz);
        return t > 1e19 ? -1 : t;
    }

    /// <summary>
    /// Rejects rays whose line misses the kind's bounding sphere, or that start outside it and
    /// point away. For o = (0, 0, 6.7), d = (0, 0, −1) and Bound 0.9, b² − c = 0.81 ≥ 0, so it
    /// passes.
    /// </summary>
    bool NearBall(V3 o, V3 d) { var b = V3.Dot(o, d); var c = V3.Dot(o, o) - kind.Bound * kind.Bound; return !(c > 0 && b > 0) && b * b - c >= 0; }

    /// <summary>
    /// One bilinear tap, clamped at the face edge, with texel centres at (i + 0.5)/s. It adds into
    /// g with weight w, so SampleGroove can sum taps. Multiplying by s turns per-texel slope into
    /// per-face-unit slope.
    /// </summary>
    void Fetch(int face, int lvl, double u, double v, double w, ref Groove g) {
        var s = kind.Tex >> lvl;
        var m = masks[face][lvl];
        var x = u * s - 0.5; var y = (1 - v) * s - 0.5;
        var x0 = (int)Math.Floor(x); var y0 = (int)Math.Floor(y);
        var fx = x - x0; var fy = y - y0;
        var ix0 = Math.Clamp(x0, 0, s - 1); var ix1 = Math.Clamp(x0 + 1, 0, s - 1);
        var iy0 = Math.Clamp(y0, 0, s - 1); var iy1 = Math.Clamp(y0 + 1, 0, s - 1);
        var i00 = (iy0 * s + ix0) * 4; var i01 = (iy0 * s + ix1) * 4;
        var i10 = (iy1 * s + ix0) * 4; var i11 = (iy1 * s + ix1) * 4;
        var w00 = (1 - fx) * (1 - fy) * w; var w01 = fx * (1 - fy) * w;
        var w10 = (1 - fx) * fy * w; var w11 = fx * fy * w;
        double C(int p) => m[i00 + p] * w00 + m[i01 + p] * w01 + m[i10 + p] * w10 + m[i11 + p] * w11;
        g.Ink += C(0) / 255.0;
        g.Depth += C(1) / 255.0;
        g.Du += (C(2) - 128 * w) / 127 * s;
        // Dv is negated because rows run downward while v runs up.
        g.Dv -= (C(3) - 128 * w) / 127 * s;
    }

    // Trilinear lookup of the engraving, averaged over `taps` points spread along (au, av).
    Groove SampleGroove(int face, double u, double v, double lod, double au, double av, int taps) {
        lod = Math.Clamp(lod, 0, LEVELS - 1.0);
        // l0 stays at most 3, so l0 + 1 exists. At lod 4, all weight goes to level 4.
        var l0 = Math.Min((int)lod, LEVELS - 2); var f = lod - l0;
        var g = default(Groove);
        for (var i = 0; i < taps; i++) {
            // Taps sit at evenly spaced offsets; four taps land at −0.375, −0.125, 0.125 and 0.375
            // of the span.
            var t = (i + 0.5) / taps - 0.5;
            var pu = u + au * t; var pv = v + av * t;
            Fetch(face, l0, pu, pv, (1 - f) / taps, ref g);
            if (f > 0) Fetch(face, l0 + 1, pu, pv, f / taps, ref g);
        }
        return g;
    }

    /// <summary>
    /// Wraps at the edges, since the grain tiles, unlike Fetch, which clamps.
    /// </summary>
    V3 SampleBody(int lvl, double u, double v) {
        var s = TEX >> lvl; var arr = body[lvl];
        V3 At(int x, int y) { var i = (y * s + x) * 3; return new V3(arr[i], arr[i + 1], arr[i + 2]); }
        var x = u * s - 0.5; var y = (1 - v) * s - 0.5; var x0 = (int)Math.Floor(x); var y0 = (int)Math.Floor(y); var fx = x - x0; var fy = y - y0;
        var ix0 = ((x0 % s) + s) % s; var ix1 = (ix0 + 1) % s; var iy0 = ((y0 % s) + s) % s; var iy1 = (iy0 + 1) % s;
        return V3.Lerp(V3.Lerp(At(ix0, iy0), At(ix1, iy0), fx), V3.Lerp(At(ix0, iy1), At(ix1, iy1), fx), fy);
    }

    V3 ink;
    DieKind kind;
    byte[][][] masks;
    byte[][] body;
    public bool Pips;

    static double ToLin(double c255) {
        // The index is capped at 254 so c + 1 exists. Fractions from bilinear filtering
        // interpolate, so 100.5 lies halfway between toLin[100] and toLin[101].
        var c = Math.Clamp((int)c255, 0, 254);
        return toLin[c] + (toLin[c + 1] - toLin[c]) * (c255 - c);
    }
    static readonly float[] toLin = new float[256];
    static readonly byte[] toSrgb = new byte[4097];

    /// <summary>
    /// A fitted approximation of the split-sum's second integral, returning scale A and bias B.
    /// Shade uses f0·A + B.
    /// </summary>
    static (double A, double B) EnvBrdf(double ndv, double r) {
        var c0 = 1 - r;
        var c1 = -0.0275 * r + 0.0425;
        var c2 = -0.572 * r + 1.04;
        var c3 = 0.022 * r - 0.04;
        var a004 = Math.Min(c0 * c0, Math.Pow(2, -9.28 * ndv)) * c0 + c1;
        return (-1.04 * a004 + c2, 1.04 * a004 + c3);
    }

    static double Ggx(double ndl, double ndv, double ndh, double vdh, double rough, double f0) {
        // The roughness floor of 0.0525 keeps the highlight finite. The coat's RAD of 0.06 is
        // above it.
        var a = Math.Pow(Math.Max(rough, 0.0525), 4);
        var d = ndh * ndh * (a - 1) + 1;
        var dd = a / (Math.PI * d * d);
        // Height-correlated Smith visibility. With Schlick Fresnel and the GGX D term, the result
        // is the specular BRDF, and the caller's key already carries n·l.
        var vv = 0.5 / (ndl * Math.Sqrt(a + (1 - a) * ndv * ndv) + ndv * Math.Sqrt(a + (1 - a) * ndl * ndl));
        var fr = (f0 + (1 - f0) * Math.Pow(1 - vdh, 5)) * vv;
        return fr * dd;
    }

    // Neutral tone mapping: colours pass unchanged below the shoulder, then are compressed and blended toward white
    // as they brighten.
    static V3 Neutral(V3 c) {
        var m = Math.Min(c.X, Math.Min(c.Y, c.Z));
        // Grey (0.5, 0.5, 0.5) loses 0.04 and, below the 0.76 shoulder, passes through as 0.46.
        var offset = m < 0.08 ? m - 6.25 * m * m : 0.04;
        c -= new V3(offset, offset, offset);
        var pk = c.Max;
        if (pk < 0.76) return c;
        const double d = 0.24;
        // For a peak of 1.04 after the offset, nw = 1 − 0.0576/0.52 ≈ 0.889. The colour is scaled
        // to that peak and then moved about 2.2% toward white.
        var nw = 1 - d * d / (pk + d - 0.76);
        c *= nw / pk;
        return V3.Lerp(c, new V3(nw, nw, nw), 1 - 1 / (0.15 * (pk - nw) + 1));
    }

    // Shades one point of the die: engraving, body texture, environment and key light, and a clear coat over the body.
    V3 Shade(V3 p, M3 m, M3 mT, V3 keyL, V3 view, double foot) {
        V3 n; int face;
        if (kind.Cube) {
            n = new V3(Pow23(p.X * 2), Pow23(p.Y * 2), Pow23(p.Z * 2)).Norm();
            var (ax, ay, az) = (Math.Abs(p.X), Math.Abs(p.Y), Math.Abs(p.Z));
            // Faces pick the dominant axis of p, with ties going to X, then Y.
            face = FACE_OF[ax >= ay && ax >= az ? p.X > 0 ? 0 : 1 : ay >= az ? p.Y > 0 ? 2 : 3 : p.Z > 0 ? 4 : 5];
        } else (face, n) = kind.Surface(p);
        var U = kind.U[face]; var vv = kind.V[face]; var N = kind.N[face];
        var Wh = kind.W;
        // h and s are face coordinates, with the face centre at (0.5, 0.5) and one W spanning one
        // unit.
        var h = V3.Dot(p - kind.C[face], U) / Wh + 0.5; var s = V3.Dot(p - kind.C[face], vv) / Wh + 0.5;

        // The pixel's footprint on the face stretches along the view direction as the face turns away;
        // the engraving is then averaged over more taps along that stretch.
        var vl = mT * view;
        var vu = V3.Dot(vl, U); var vw = V3.Dot(vl, vv);
        var along = Math.Sqrt(vu * vu + vw * vw);
        // stretch is 1/cos of the view angle, capped at 10. Face-on it yields one tap, and at 60°
        // it yields ceil(1.95) = 2, up to 8.
        var stretch = 1 / Math.Max(Math.Abs(V3.Dot(vl, N)), 0.1);
        var taps = Math.Min((int)Math.Ceiling(stretch - 0.05), 8);
        // foot is the pixel's size on the die, so lod is texels per pixel: foot 0.004 with Tex 512
        // and W 1 gives log2 2.048 ≈ 1.03.
        var lod = Math.Log2(foot * kind.Tex / Wh);
        double au = 0, av = 0;
        if (taps > 1 && along > 1e-6) { au = vu / along * foot * stretch / Wh; av = vw / along * foot * stretch / Wh; }
        else taps = 1;
        var g = SampleGroove(face, h, s, lod, au, av, taps);
        var lodC = Math.Clamp((int)Math.Round(Math.Log2(foot * TEX / Wh)), 0, LEVELS - 1);
        // Engraving relief fades as pixels grow. It stays at 1 while foot·512 ≤ 2^2.6 ≈ 6 and
        // drops to 0.3 by 2^3.3 ≈ 9.9.
        var detail = Math.Clamp(3.6 - Math.Log2(foot * 512), 0.3, 1);
        n = (n + (U * g.Du + vv * g.Dv) * (DEEP * detail / Wh)).Norm();

        var selfShadow = 0.0;
        var occlusion = 1 - 0.2 * g.Depth * detail;
        // Self-shadow: where the groove is shallower toward the key light, its wall shades this point.
        var toKey = V3.Dot(keyL, N);
        if (g.Depth > 0.02 && toKey > 0.05) {
            // Steps toward the key in face units by the depth over its cosine. If that point is
            // shallower, the wall shades here: depths 0.8 and 0.5 give a self-shadow of
            // 0.6·detail.
            var step = DEEP * g.Depth / toKey / Wh;
            var towardKey = SampleGroove(face, h + V3.Dot(keyL, U) * step, s + V3.Dot(keyL, vv) * step, lod, 0, 0, 1);
            selfShadow = Math.Clamp((g.Depth - towardKey.Depth) * 2, 0, 1) * detail;
            occlusion *= 1 - 0.35 * selfShadow;
        }

        var col = V3.Lerp(SampleBody(lodC, h, s), ink, g.Ink);
        var baseLin = new V3(ToLin(col.X), ToLin(col.Y), ToLin(col.Z));

        // Clear coat over the body, none over the ink, which is also rougher.
        var coat = 0.3 * (1 - g.Ink);
        // Rough values must match the roughness bodyEnv and inkEnv were prefiltered at.
        var rough = 0.45 + 0.35 * g.Ink;

        // Lighting runs in the tilted view space, where KEY_V, the env maps and the view vector
        // live.
        var nm = m * n;
        var ndv = Math.Max(V3.Dot(nm, view), 1e-4);
        var r2 = nm * (2 * ndv) - view;
        var (fa, fb) = EnvBrdf(ndv, rough);
        var f0 = 0.04;
        var fc = f0 * fa + fb;

        var uvN = EnvMap.UV(nm); var uvR = EnvMap.UV(r2);
        var lin = baseLin * diffEnv.Sample(uvN) * (1 - fc) + V3.Lerp(bodyEnv.Sample(uvR), inkEnv.Sample(uvR), g.Ink) * fc;
        lin += baseLin * V3.Lerp(GROUND, SKY, 0.5 * nm.Y + 0.5) * (1.0 / Math.PI);

        lin *= occlusion;
        var ndl = V3.Dot(nm, KEY_V);
        var key = 0.0; var kdl = 0.0; var kdh = 0.0;
        if (ndl > 0) {
            key = ndl * KEY * (1 - EXPOSURE * selfShadow);
            var hv = (KEY_V + view).Norm();
            kdh = Math.Max(V3.Dot(nm, hv), 0);
            kdl = Math.Max(V3.Dot(view, hv), 0);
            // The key's diffuse and white GGX specular use the base roughness. The coat below adds
            // its own highlight at RAD.
            lin += baseLin * (key / Math.PI) + new V3(1, 1, 1) * (key * Ggx(ndl, ndv, kdh, kdl, rough, f0));
        }
        if (coat > 0) {
            // Schlick Fresnel of the coat removes energy from the layers beneath before the coat's
            // own reflection is added.
            var kc = 0.04 + 0.96 * Math.Pow(1 - ndv, 5);
            var (ca, cb) = EnvBrdf(ndv, RAD);
            var cfc = f0 * ca + cb;
            var cspec = coatEnv.Sample(uvR) * cfc;
            if (key > 0) cspec += new V3(1, 1, 1) * (key * Ggx(ndl, ndv, kdh, kdl, RAD, f0));
            lin = lin * (1 - coat * kc) + cspec * coat;
        }

        var outLin = Neutral(lin * EXPOSURE);
        // Returns 0–255 sRGB channels for packing.
        return new V3(Out(outLin.X), Out(outLin.Y), Out(outLin.Z));
    }

    /// <summary>
    /// Clamps to [0, 1] and quantises to 1/4096 before the lookup.
    /// </summary>
    static double Out(double c) => toSrgb[(int)(Math.Clamp(c, 0, 1) * 4096)];

    /// <summary>
    /// Positive when o, a, b turn counterclockwise in x-right, y-up axes, and zero when collinear.
    /// </summary>
    internal static double Orient((double, double) o, (double, double) a, (double, double) b) => (a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (a.Item2 - o.Item2) * (b.Item1 - o.Item1);
    /// <summary>
    /// Monotone chain: the lower and then the upper chain pop points that don't turn left, so
    /// collinear points drop out. The last slot repeats the first point and is cut off.
    /// </summary>
    static (double X, double Y)[] Hull(IEnumerable<(double X, double Y)> pts) {
        var s = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToArray();
        var h = new (double, double)[s.Length * 2]; var k = 0;
        for (var i = 0; i < s.Length; h[k++] = s[i++]) while (k >= 2 && Orient(h[k - 2], h[k - 1], s[i]) <= 0) k--;
        for (int i = s.Length - 2, t = k + 1; i >= 0; h[k++] = s[i--]) while (k >= t && Orient(h[k - 2], h[k - 1], s[i]) <= 0) k--;
        return h[..(k - 1)];
    }

    static bool Inside((double X, double Y)[] h, double x, double z) {
        for (var i = 0; i < h.Length; i++) {
            var j = (i + h.Length - 1) % h.Length;
            // A point counts as inside when it lies left of or on every edge of the
            // counterclockwise hull.
            if ((h[i].X - h[j].X) * (z - h[j].Y) - (h[i].Y - h[j].Y) * (x - h[j].X) < 0) return false;
        }
        return true;
    }

    // Signed distance to the nearest edge of the hull (positive inside).
    static double Depth((double X, double Y)[] h, double x, double z) {
        var d = double.MaxValue;
        for (int i = 0, j = h.Length - 1; i < h.Length; j = i++) {
            var ex = h[i].X - h[j].X; var ey = h[i].Y - h[j].Y;
            // The minimum over edge lines equals the distance to the boundary only for points
            // inside a convex hull.
            d = Math.Min(d, (ex * (z - h[j].Y) - ey * (x - h[j].X)) / Math.Sqrt(ex * ex + ey * ey));
        }
        return d;
    }

    /// <summary>
    /// Depth scale of the engraving, shared by normal perturbation and the self-shadow march.
    /// </summary>
    const double DEEP = 0.016;

    public unsafe Rectangle Render(uint* px, int w, int h, double k, M3 m, double hop) {
        // The eye sits at o, and the die centre is lifted by hop·HALF in the world (cw) and in the
        // tilted view (cv).
        var o = new V3(0, 0, DIST); var cw = new V3(0, hop * HALF, 0); var cv = TILT * cw;
        var mT = m.T;
        var rw = TILT.T * m;
        var rwT = rw.T;
        // The eye in die-local coordinates, so every ray is cast in the die's own frame.
        var lo = mT * (o - cv);
        var keyL = mT * KEY_V;
        var gaps = kind.Cube ? null : kind.Gaps(lo);
        // For each jittered key ray, vertices are projected to the floor along it and hulled in
        // (X, Z). Render tests subsample s against hull s, which softens the edge.
        var shadows = kind.Cube ? null : KEY_J.Select(j => Hull(kind.Verts.Select(c => { var p = cw + rw * c; var t = (p.Y - kind.Floor) / j.Y; var q = p - j * t; return (q.X, q.Z); }))).ToArray();
        // Neighbouring rays diverge by about 1/(k·DIST), so a hit at distance t covers t·perT on
        // the die.
        var perT = 1.0 / (k * DIST);
        var floorN = TILT * new V3(0, 1, 0);
        var floorY = kind.Floor;
        var floorP = TILT * new V3(0, floorY, 0);

        // The blob shrinks and fades as the die rises: at hop 0, radius 0.8 and strength 1; at hop
        // 1, radius 0.48 and strength 0.4.
        var blobR = 0.8 * (1 - 0.4 * hop);
        var blobA = 1 - 0.6 * hop;
        (int X, int Z)[] cs = { (-1, -1), (-1, 1), (1, -1), (1, 1) };

        RectangleF Bounds(IEnumerable<V3> pts) {
            double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
            foreach (var c in pts) {
                var q = k * DIST / (DIST - c.Z);
                var x = w / 2.0 + c.X * q; var y = h / 2.0 - c.Y * q;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            // Pads 2 px before and 3 px after the projected extent, so antialiased edges stay
            // inside.
            return RectangleF.FromLTRB((float)x0 - 2, (float)y0 - 2, (float)x1 + 3, (float)y1 + 3);
        }
        var verts = kind.Verts;
        var cb = Bounds(verts.Select(c => cv + m * c));
        var bb = Bounds(cs.Select(q => TILT * new V3(q.X * blobR, floorY, q.Z * blobR)));
        // Vertices slide along KEY_W to the floor, and the box is widened by RAD·k.
        var sb = Bounds(verts.Select(c => { var p = cw + rw * c; return TILT * (p - KEY_W * ((p.Y - floorY) / KEY_W.Y)); }));
        sb.Inflate((float)(RAD * k), (float)(RAD * k));
        var full = RectangleF.Union(cb, RectangleF.Union(bb, sb));
        // Clipped to the buffer. It is the only area written and is returned to the caller.
        var rect = Rectangle.FromLTRB(Math.Max(0, (int)full.Left), Math.Max(0, (int)full.Top), Math.Min(w, (int)full.Right), Math.Min(h, (int)full.Bottom));

        var sil = kind.Cube ? null : Hull(verts.Select(c =>
        {
            var p = cv + m * c;
            var q = k * DIST / (DIST - p.Z);
            return (w / 2.0 + p.X * q, h / 2.0 - p.Y * q);
        }));
        // Pixels this far inside the polygon silhouette need one centre ray: 7.5 px at k = 200.
        var inset = 0.025 * k * KEY + 1.5;

        // The viewing ray through a screen point, in the tilted scene.
        V3 Ray(double sx, double sy) => new V3((sx - w / 2.0) / k, -(sy - h / 2.0) / k, -DIST).Norm();
        double Hit(V3 d) => !NearBall(lo, d) ? -1 : kind.Cube ? Box(lo, d) : kind.Hit(d, gaps!);

        var bits = (nint)px;
        Parallel.For(rect.Top, rect.Bottom, Par, y =>
        {
            // Row addressing assumes a stride of exactly w pixels.
            var row = (uint*)((int*)bits + y * w);
            Span<double> ss = stackalloc double[4];
            bool inCube = y >= cb.Top && y <= cb.Bottom, inBlob = y >= bb.Top && y <= bb.Bottom, inShadow = y >= sb.Top && y <= sb.Bottom;
            for (var x = rect.Left; x < rect.Right; x++)
            {
                bool inC = inCube && x >= cb.Left && x <= cb.Right, inB = inBlob && x >= bb.Left && x <= bb.Right, inS = inShadow && x >= sb.Left && x <= sb.Right;
                // Pixels outside all three boxes keep the caller's contents.
                if (!(inC || inB || inS)) continue;
                if (sil is not null && inC && Depth(sil, x + 0.5, y + 0.5) > inset)
                {
                    var rd = Ray(x + 0.5, y + 0.5);
                    var hit = Hit(mT * rd);
                    if (hit > 0)
                    {
                        var shaded = Shade(lo + mT * rd * hit, m, mT, keyL, -rd, hit * perT);
                        row[x] = 0xFF000000u | (uint)shaded.X << 16 | (uint)shaded.Y << 8 | (uint)shaded.Z;
                        continue;
                    }
                }

                double r = 0, gcol = 0, b = 0, a = 0;
                int hits = 0;
                for (var s = 0; s < 4; s++)
                {
                    if (inC)
                    {
                        // Four rotated-grid subsamples are tested for the die only when the pixel
                        // lies in its box.
                        ss[s] = Hit(mT * Ray(x + SUB[s].Dx, y + SUB[s].Dy));
                        if (ss[s] > 0) hits++;
                    }
                    else ss[s] = -1;
                }
                if (hits == 4)
                {
                    var sq = Ray(x + 0.5, y + 0.5);
                    var ql = mT * sq;
                    var centerHit = kind.Cube ? Hit(ql) : -1;
                    // Polyhedra, or a cube whose centre ray misses, reuse subsample 0's ray and
                    // hit.
                    if (centerHit <= 0) { sq = Ray(x + SUB[0].Dx, y + SUB[0].Dy); ql = mT * sq; centerHit = ss[0]; }
                    var shaded = Shade(lo + ql * centerHit, m, mT, keyL, -sq, centerHit * perT);
                    row[x] = 0xFF000000u | (uint)shaded.X << 16 | (uint)shaded.Y << 8 | (uint)shaded.Z;
                    continue;
                }
                for (var s = 0; s < 4; s++)
                {
                    var (dx, dy) = SUB[s];
                    var q = Ray(x + dx, y + dy);
                    if (ss[s] > 0)
                    {
                        var qq = Shade(lo + mT * q * ss[s], m, mT, keyL, -q, ss[s] * perT);
                        r += qq.X; gcol += qq.Y; b += qq.Z; a += 255;
                    }
                    else if (inB || inS)
                    {
                        // Missed subsamples look for the floor plane in the tilted space, then go
                        // back to world coordinates inside a 4×4 area.
                        var dn = V3.Dot(q, floorN);
                        if (dn < 0)
                        {
                            var tt = V3.Dot(floorP - o, floorN) / dn;
                            var pp = TILT.T * (o + q * tt);
                            if (Math.Abs(pp.X) <= 2 && Math.Abs(pp.Z) <= 2)
                            {
                                var shadow = 0.0;
                                var rr = Math.Sqrt(pp.X * pp.X + pp.Z * pp.Z) / blobR;
                                // The blob is 0.5 at the centre, falls to 0.2 at 0.45 of its
                                // radius, then to 0 at the rim; at 0.725 it is 0.1, times blobA.
                                if (rr < 1) shadow = (rr < 0.45 ? 0.5 - 0.3 * rr / 0.45 : 0.2 * (1 - rr) / 0.55) * blobA;
                                if (inS)
                                {
                                    var local = kind.Cube ? (Pixel: rwT * (pp - cw), Ray: rwT * KEY_J[s]) : default;
                                    var shadowed = kind.Cube ? (NearBall(local.Pixel, local.Ray) && Box(local.Pixel, local.Ray) > 0) : Inside(shadows![s], pp.X, pp.Z);
                                    // The cast shadow adds 12% of what the blob leaves.
                                    if (shadowed) shadow += 0.12 * (1 - shadow);
                                }
                                a += shadow * 255;
                            }
                        }
                    }
                }
                if (a > 0)
                {
                    var rr = (uint)Math.Round(r / 4); var gg = (uint)Math.Round(gcol / 4); var bv = (uint)Math.Round(b / 4); var aa = (uint)Math.Round(a / 4);
                    // Colour comes only from die hits, while shadow adds alpha with no colour, so
                    // the pixel is premultiplied ARGB with a black shadow. A zero alpha leaves the
                    // pixel untouched.
                    row[x] = aa << 24 | rr << 16 | gg << 8 | bv;
                }
            }
        });
        return rect;
    }

    /// <summary>
    /// Uses half the processors, but at least two threads.
    /// </summary>
    static readonly ParallelOptions Par = new() { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2) };
    /// <summary>
    /// Each of the four offsets uses a different row and column of the pixel's 4×4 grid.
    /// </summary>
    static readonly (double Dx, double Dy)[] SUB = { (0.375, 0.125), (0.875, 0.375), (0.125, 0.625), (0.625, 0.875) };

    // An equirectangular environment map, filled once from a function of direction.
    sealed class EnvMap {
        readonly int w, h;
        readonly float[] d;
        public EnvMap(int w, int h, Func<V3, V3> f) {
            (this.w, this.h) = (w, h);
            d = new float[w * h * 3];
            Parallel.For(0, h, y => {
                for (var x = 0; x < w; x++) {
                    // Columns span azimuth −π to π, and rows span the polar angle from +Y at the
                    // top. UV inverts this exactly, since atan2(sin a, cos a) = a.
                    var a = ((x + 0.5) / w - 0.5) * 2 * Math.PI;
                    var p = (y + 0.5) / h * Math.PI;
                    var c = f(new V3(Math.Sin(p) * Math.Sin(a), Math.Cos(p), -Math.Sin(p) * Math.Cos(a)));
                    var o = (y * w + x) * 3;
                    d[o] = (float)c.X; d[o + 1] = (float)c.Y; d[o + 2] = (float)c.Z;
                }
            });
        }

        public static (double U, double V) UV(V3 dir) => (Math.Atan2(dir.X, -dir.Z) / (2 * Math.PI) + 0.5, Math.Acos(Math.Clamp(dir.Y, -1, 1)) / Math.PI);
        public V3 Sample((double U, double V) at) {
            V3 At(int x, int y) { var o = (y * w + x) * 3; return new V3(d[o], d[o + 1], d[o + 2]); }
            var x = at.U * w - 0.5; var y = at.V * h - 0.5;
            var x0 = (int)Math.Floor(x); var y0 = (int)Math.Floor(y); var fx = x - x0; var fy = y - y0;
            // Wraps in azimuth and clamps at the poles.
            var ix0 = ((x0 % w) + w) % w; var ix1 = (ix0 + 1) % w;
            var iy0 = Math.Clamp(y0, 0, h - 1); var iy1 = Math.Clamp(y0 + 1, 0, h - 1);
            return V3.Lerp(V3.Lerp(At(ix0, iy0), At(ix1, iy0), fx), V3.Lerp(At(ix0, iy1), At(ix1, iy1), fx), fy);
        }
    }

    /// <summary>
    /// Summed weighted taps: ink and depth in 0–1, with Du and Dv as depth slopes per face unit.
    /// </summary>
    struct Groove {
        public double Ink;
        public double Depth;
        public double Du;
        public double Dv;
    }
}

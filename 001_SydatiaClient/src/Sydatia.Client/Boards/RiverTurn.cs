using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Sydatia.Client.Boards;

/// <summary>
/// A card being turned over. It is not a rotating border — that would show its
/// mirror image while turning, and then jump to the right way round. It is a piece
/// of paper laid out in 3D: its back follows on the other side, to the left, as it
/// would when you flip the real thing. The back has to face THAT way round, and
/// does — the back image is mirrored once before it is printed.
/// </summary>
internal sealed class RiverTurn : Canvas
{
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        "Progress", typeof(double), typeof(RiverTurn),
        new PropertyMetadata(0.0, (sender, e) => ((RiverTurn)sender).Bend((double)e.NewValue)));

    private readonly MeshGeometry3D sheet = new();

    public RiverTurn(UIElement face)
    {
        Width = W; Height = H;

        // Flat strips, so it can be bent without going crooked.
        for (int j = 0; j <= Rows; j++)
            for (int i = 0; i <= Strips; i++)
            {
                // U runs from 1 to 0 while the strips run right to left (see Bend), so the print
                // reads the right way round while flat.
                sheet.TextureCoordinates.Add(new Point(1.0 - (double)i / Strips, (double)j / Rows));
                if (j == Rows || i == Strips) continue;
                // a is vertex (i, j) and b the one below it, giving two triangles per cell; the
                // last row and column only supply vertices.
                int a = j * (Strips + 1) + i, b = a + Strips + 1;
                sheet.TriangleIndices.Add(a); sheet.TriangleIndices.Add(a + 1); sheet.TriangleIndices.Add(b);
                sheet.TriangleIndices.Add(a + 1); sheet.TriangleIndices.Add(b + 1); sheet.TriangleIndices.Add(b);
            }
        Bend(0);

        var scene = new Model3DGroup();
        scene.Children.Add(new AmbientLight(Color.FromRgb(142, 142, 142)));
        scene.Children.Add(new DirectionalLight(Colors.White, new Vector3D(.4, -.55, -1)));
        // The card starts face down: the front shows the back art, and the face goes on
        // BackMaterial, mirrored.
        scene.Children.Add(new GeometryModel3D(sheet, Print(CardArt.Back(), false)) { BackMaterial = Print(face, true) });

        // 168×204 is the card plus Margin3D on each side, and the camera width matches it, so one
        // unit is one pixel. Shifting by -Margin3D keeps the card at the canvas origin with room
        // for the bend.
        var view = new Viewport3D { Width = 168, Height = 204, Camera = new OrthographicCamera(new Point3D(0, 0, 240), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 168) };
        view.Children.Add(new ModelVisual3D { Content = scene });
        Canvas.SetLeft(view, -Margin3D); Canvas.SetTop(view, -Margin3D);
        Children.Add(view);
    }

    /// <summary>Prints a card onto one side of the paper, at twice the size to stay sharp.</summary>
    private static Material Print(UIElement art, bool reverse)
    {
        art.Measure(new Size(W, H)); art.Arrange(new Rect(0, 0, W, H));
        // 88×124 at 192 dpi is 176×248 pixels, double the 96-dpi size.
        var bmp = new RenderTargetBitmap(176, 248, 192, 192, PixelFormats.Pbgra32);
        bmp.Render(art); bmp.Freeze();

        var brush = new ImageBrush(bmp);
        if (reverse) brush.RelativeTransform = new ScaleTransform(-1, 1, .5, .5);
        return new DiffuseMaterial(brush);
    }

    // The paper lifts along the cards and bends past vertical, like something being
    // picked up.
    private void Bend(double progress)
    {
        var pts = new Point3DCollection((Rows + 1) * (Strips + 1));
        // winding stays 0 until progress .48, then reaches 1 at progress 1; for example, .74 gives
        // .5.
        double winding = Math.Clamp((progress - .48) / .52, 0, 1);

        for (int j = 0; j <= Rows; j++)
        {
            double along = (double)j / Rows;
            // At winding 1 every angle is π, so the row starts at -44 and runs back to 44, and the
            // sheet lies flat again, turned over, on the same spot.
            double keel = 44 - W * winding;
            double z = 0;
            for (int i = 0; i <= Strips; i++)
            {
                pts.Add(new Point3D(keel, H * (.5 - along) + .26 * z, z));
                // Strips lift from about 30% across, and from further across lower along the card,
                // so the fold runs at a slant.
                double w = Math.Clamp(((i + .5) / Strips - .3 - .18 * along) * 1.9, 0, 1);
                double angle = Math.PI * (winding + (1 - winding) * w * Math.Min(progress / .48, 1) * .94);
                // 2.75 × 32 strips = 88 = W. Each strip keeps its length, so the paper never
                // stretches.
                keel -= 2.75 * Math.Cos(angle);
                z += 2.75 * Math.Sin(angle);
            }
        }
        sheet.Positions = pts;
    }

    private const double W = 88, H = 124;
    private const double Margin3D = 40;
    private const int Strips = 32, Rows = 6;
}

/*
 * Builds synthetic scenes whose horizon is tilted by a known angle and marks two points on that
 * horizon. It converts those pixel marks to the -1..1 coordinates that the pan-and-zoom properties
 * hold, then renders through the stub host's public entry points. The result is judged either by
 * where ground pixels begin along a column or row, or by comparing whole images pixel for pixel.
 */
using System;
using System.Drawing;
using System.Linq;
using LevelHorizonEffect;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.Rendering;
using Xunit;
using Names = LevelHorizonEffect.LevelHorizonEffectPlugin.PropertyNames;

public class RenderTests {
    // A 200x100 scene, sky above and ground below a horizon through the centre, tilted by degrees.
    private static Bitmap Scene(float degrees) {
        // The image is translated to its centre and rotated, then 600x300 rectangles are filled:
        // sky above the rotated x axis, ground below it. Their 300-pixel reach exceeds the
        // half-diagonal of about 112, so the image is covered at any angle.
        var bitmap = new Bitmap(200, 100);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.TranslateTransform(100, 50);
        graphics.RotateTransform(degrees);
        graphics.FillRectangle(Brushes.SkyBlue, -300, -300, 600, 300);
        graphics.FillRectangle(Brushes.ForestGreen, -300, 0, 600, 300);
        return bitmap;
    }

    // The marks 40 pixels either side of the centre along the scene's horizon.
    private static (PointF, PointF) Marks(float degrees) {
        // Points (±40, 0) are rotated the same way RotateTransform does with y pointing down, so
        // the marks fall on the drawn horizon. For 10 degrees, the offset is about (39.4, 6.9),
        // which gives marks near (60.6, 43.1) and (139.4, 56.9).
        double radians = degrees * Math.PI / 180;
        var offset = new SizeF((float)(40 * Math.Cos(radians)), (float)(40 * Math.Sin(radians)));
        return (new PointF(100, 50) - offset, new PointF(100, 50) + offset);
    }

    private static Bitmap Render(Bitmap source, PointF start, PointF end, double zoom = 1, bool preserveBackground = false, int step = 2) {
        var effect = new LevelHorizonEffectPlugin { Environment = new EffectEnvironment(source) };
        var props = effect.CreatePropertyCollection();
        // Maps pixels to -1..1, with the image centre at 0. For example, (40, 30) on a 200x100
        // source becomes (-0.6, -0.4).
        props[Names.UpperLeft].Value = new Vector2Double(2 * start.X / source.Width - 1, 2 * start.Y / source.Height - 1);
        props[Names.LowerRight].Value = new Vector2Double(2 * end.X / source.Width - 1, 2 * end.Y / source.Height - 1);
        props[Names.Zoom].Value = zoom;
        props[Names.PreserveBG].Value = preserveBackground;
        // Steps are numbered from 1 but tab indexes from 0, so step 2 selects tab 1.
        props[Names.TabContainer].Value = new TabContainerState(step - 1);
        effect.SetToken(new PropertyBasedEffectConfigToken(props));
        return effect.Render();
    }

    /// <summary>
    /// ForestGreen (34, 139, 34) passes and SkyBlue fails on blue. The alpha test rejects
    /// transparent and faint pixels.
    /// </summary>
    private static bool IsGround(Color color) => color.A > 200 && color.G > 100 && color.B < 100;

    // The first ground pixel down a column, or along a row.
    private static int FirstGround(Bitmap bitmap, int at, bool down) =>
        Enumerable.Range(0, down ? bitmap.Height : bitmap.Width).First(i => IsGround(down ? bitmap.GetPixel(at, i) : bitmap.GetPixel(i, at)));

    private static void AssertSamePixels(Bitmap expected, Bitmap actual) {
        for (int y = 0; y < expected.Height; y++)
            for (int x = 0; x < expected.Width; x++)
                Assert.Equal(expected.GetPixel(x, y).ToArgb(), actual.GetPixel(x, y).ToArgb());
    }

    [Fact]
    public void Step2LevelsATiltedHorizon() {
        var (start, end) = Marks(10);
        Bitmap output = Render(Scene(10), start, end);
        // Columns 120 apart would differ by about 21 rows if the 10-degree tilt remained (120 ×
        // tan 10°); only ±1 is allowed.
        Assert.InRange(FirstGround(output, 160, true) - FirstGround(output, 40, true), -1, 1);
    }

    [Fact]
    public void Step1DrawsTheMarkedLineOverTheSource() {
        Bitmap source = Scene(0);
        Bitmap output = Render(source, new PointF(40, 30), new PointF(160, 30), step: 1);
        // Pixels within 2 rows of the line and 2 columns past its ends may be touched by the pen;
        // every other pixel must match the source.
        Assert.Equal(Color.Red.ToArgb(), output.GetPixel(100, 30).ToArgb());
        for (int y = 0; y < source.Height; y++)
            for (int x = 0; x < source.Width; x++)
                if (Math.Abs(y - 30) > 2 || x < 38 || x > 162)
                    Assert.Equal(source.GetPixel(x, y).ToArgb(), output.GetPixel(x, y).ToArgb());
    }

    [Fact]
    public void APlumbLineIsStoodUpright() {
        var (start, end) = Marks(-80);
        Bitmap output = Render(Scene(-80), start, end);
        // After the near-vertical horizon is stood upright, the boundary is vertical, so ground
        // begins at the same column in rows 20 and 80.
        Assert.InRange(FirstGround(output, 80, false) - FirstGround(output, 20, false), -1, 1);
    }

    [Fact]
    public void SwappedMarksTurnTheSameWay() {
        var (start, end) = Marks(10);
        AssertSamePixels(Render(Scene(10), start, end), Render(Scene(10), end, start));
    }

    [Fact]
    public void ZoomScalesAboutTheCentre() {
        Bitmap output = Render(Scene(0), new PointF(40, 50), new PointF(160, 50), zoom: 0.5);
        // Halving the image about the centre (100, 50) leaves it covering x 50..150 and y 25..75,
        // so x 45 and y 20 come out transparent while x 55 and y 30 stay opaque.
        Assert.Equal(new[] { 0, 255, 0, 255 }, new[] { output.GetPixel(45, 50).A, output.GetPixel(55, 50).A, output.GetPixel(100, 20).A, output.GetPixel(100, 30).A }.Select(a => (int)a));
    }

    [Fact]
    public void CornersAreTransparentUnlessTheBackgroundIsPreserved() {
        var (start, end) = Marks(10);
        Assert.Equal(0, Render(Scene(10), start, end).GetPixel(0, 99).A);
        Assert.Equal(Scene(10).GetPixel(0, 99).ToArgb(), Render(Scene(10), start, end, preserveBackground: true).GetPixel(0, 99).ToArgb());
    }

    [Fact]
    public void ALineOfNoLengthDoesNotTurn() {
        Bitmap source = Scene(10);
        // Equal start and end marks must leave the source unchanged.
        AssertSamePixels(source, Render(source, new PointF(70, 30), new PointF(70, 30)));
    }
}

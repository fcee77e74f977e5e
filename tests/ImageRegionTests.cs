/*
 * Checks the image region plug-in on the images.xml example worksheet: the pictures it paints for
 * paths and matrices, empty pictures for a missing file or an undefined input, a save-and-load
 * round trip, resizing through the view's grip, and adding a region from the Insert menu. Regions
 * are painted off-screen into bitmaps and checked pixel by pixel.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Image = ImageRegionPlugin.Image;
using TalviMex.Control;
using Xunit;

public class ImageRegionTests
{
    /// <summary>
    /// Paints the region at the origin into a bitmap of exactly its size. Pixel coordinates are
    /// then region coordinates, and pixels the region leaves unpainted stay transparent (alpha 0).
    /// </summary>
    static Bitmap Picture(RegionBase region)
    {
        Bitmap bitmap = new Bitmap(region.Size.Width, region.Size.Height);
        using (Graphics g = Graphics.FromImage(bitmap))
            region.OnPaint(new PaintEventArgs(g, new Rectangle(Point.Empty, region.Size)));
        return bitmap;
    }

    [Fact]
    public void PathsAndMatricesShowTheirPictures()
    {
        Image[] images = Sheet.Example("images.xml").Regions.OfType<Image>().ToArray();
        Assert.Equal(Color.FromArgb(255, 0, 0, 160), Picture(images[0]).GetPixel(0, 0));
        Assert.Equal(Color.FromArgb(255, 255, 165, 0), Picture(images[1]).GetPixel(40, 40));
        Bitmap grey = Picture(images[2]);
        Assert.Equal(new[] { 0, 128, 255, 64 }, new[] { grey.GetPixel(0, 0), grey.GetPixel(1, 0), grey.GetPixel(0, 1), grey.GetPixel(1, 1) }.Select(c => (int)c.R));
    }

    [Fact]
    public void AMissingFileOrAnUndefinedInputShowsNothingAndTheSheetGoesOn()
    {
        Worksheet sheet = Sheet.Example("images.xml");
        Image[] images = sheet.Regions.OfType<Image>().ToArray();
        // The regions after the first three are the "missing" and "undefined" ones. They must
        // paint nothing and still report no error.
        foreach (Image empty in images.Skip(3))
        {
            Assert.Null(empty.ErrorText);
            Assert.Equal(0, Picture(empty).GetPixel(5, 5).A);
        }
        Assert.All(sheet.Regions.OfType<MathRegion>(), m => Assert.Null(m.ErrorText));
    }

    [Fact]
    public void TheWorksheetRoundTripsThroughItsFile()
    {
        // A random file name keeps runs apart, and the finally block deletes the file even when an
        // assertion fails.
        string path = Path.Combine(Sheet.Examples, "roundtrip-" + Path.GetRandomFileName() + ".xml");
        try
        {
            Sheet.Example("images.xml").Save(path);
            Worksheet again = Worksheet.Load(path);
            again.Evaluate();
            Image[] images = again.Regions.OfType<Image>().ToArray();
            Assert.Equal(new[] { "p", "s", "g", "missing", "undefined" }, images.Select(i => i.Input));
            Assert.Equal(new Size(60, 40), images[0].Size);
            Assert.Equal(Color.FromArgb(255, 0, 0, 160), Picture(images[0]).GetPixel(0, 0));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DraggingTheGripCropsABitmapAndRedrawsAnSvg()
    {
        Worksheet sheet = Sheet.Example("images.xml");
        WorksheetView view = new WorksheetView(sheet);
        Image png = sheet.Regions.OfType<Image>().First(), svg = sheet.Regions.OfType<Image>().ElementAt(1);
        // The view resizes to the size at the press plus the mouse offset, so the first image goes
        // from 60 × 40 to 80 × 30. The 20 new columns are expected to stay empty (alpha 0 at x =
        // 70), not to stretch the picture.
        Drag(view, sheet, png, 20, -10);
        Assert.Equal(new Size(80, 30), png.Size);
        Bitmap cropped = Picture(png);
        Assert.Equal(Color.FromArgb(255, 0, 0, 160), cropped.GetPixel(0, 0));
        Assert.Equal(0, cropped.GetPixel(70, 5).A);
        Drag(view, sheet, svg, 40, 40);
        Assert.Equal(Color.FromArgb(255, 255, 165, 0), Picture(svg).GetPixel(60, 60));
    }

    static void Drag(WorksheetView view, Worksheet sheet, RegionBase region, int dx, int dy)
    {
        Rectangle r = sheet.BoundsOf(region);
        // The press lands two pixels inside the bottom-right corner to hit the holder's grip. Only
        // a press there makes MouseMoveAt resize the region instead of passing the move to it.
        Point grip = new Point(r.Right - 2, r.Bottom - 2);
        view.MouseDownAt(new MouseEventArgs(MouseButtons.Left, 1, grip.X, grip.Y, 0));
        view.MouseMoveAt(new MouseEventArgs(MouseButtons.Left, 0, grip.X + dx, grip.Y + dy, 0));
        view.MouseUpAt(new MouseEventArgs(MouseButtons.Left, 1, grip.X + dx, grip.Y + dy, 0));
    }

    [Fact]
    public void InsertAddsAnImageRegionThatShowsTheNamedVariable()
    {
        Worksheet sheet = Sheet.Example("images.xml");
        // Answering "g" in place of the prompt dialog makes the new region show the grey matrix,
        // whose pixel (1, 0) has red 128.
        WorksheetView view = new WorksheetView(sheet) { AskInput = () => "g" };
        MenuButton insert = Worksheet.RegionPlugins.Single(p => p.TagName == "image").MenuItems[0];
        RegionBase added = view.Insert(insert);
        Assert.IsType<Image>(added);
        Assert.Equal(128, Picture(added).GetPixel(1, 0).R);
    }
}

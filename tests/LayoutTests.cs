/*
 * Tests the modeller region of an example worksheet through its context menu, mouse handling and
 * the worksheet's evaluation. Each test gets a fresh evaluated sheet from the field initialisers
 * and the constructor. The constructor also replaces the save-path prompt: the prompt records each
 * filter it is asked with and returns a random temporary .dxf path. Tests can then check whether,
 * and how often, an export asked for a path. Exported files are read back as group-code and value
 * pairs. The pairs of the ENTITIES section are then grouped into one lookup per entity.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TalviMex.Control;
using Xunit;

/// <summary>The modeller of examples/Studio/layouts.xml (a Box, a Pin and a Note) through its context menu and the worksheet's evaluation.</summary>
public class LayoutTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from its own freshly loaded
    /// and evaluated sheet.
    /// </summary>
    readonly Worksheet sheet = Sheet.Example("layouts.xml");
    readonly ModellerRegion region;
    /// <summary>
    /// Filters passed to the save-path prompt, in call order. An empty list means no export asked
    /// for a path.
    /// </summary>
    readonly List<string> asked = new List<string>();
    /// <summary>
    /// A random name under the temp folder keeps runs apart. Tests that write this file delete it
    /// themselves.
    /// </summary>
    readonly string dxf = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxf");

    public LayoutTests()
    {
        // Single throws unless the example holds exactly one modeller region.
        region = sheet.Regions.OfType<ModellerRegion>().Single();
        // Exports call this prompt, which records the filter and answers with the temp path, so no
        // dialog opens.
        sheet.AskSavePath = filter => { asked.Add(filter); return dxf; };
    }

    /// <summary>
    /// Read on each use rather than stored, so a test sees the canvas the region holds at that
    /// moment.
    /// </summary>
    DrawingCanvas Canvas { get { return region.GetCanvas(); } }

    /// <summary>The DXF file as (code, value) pairs.</summary>
    static List<KeyValuePair<string, string>> Pairs(string path)
    {
        string[] lines = File.ReadAllLines(path);
        // DXF alternates a group-code line and a value line. Codes are trimmed and values kept as
        // written. An odd trailing line is dropped by the integer division, so 7 lines give 3
        // pairs.
        return Enumerable.Range(0, lines.Length / 2).Select(i => new KeyValuePair<string, string>(lines[2 * i].Trim(), lines[2 * i + 1])).ToList();
    }

    /// <summary>Each entity of the file with its group codes.</summary>
    static List<ILookup<string, string>> Entities(string path, string type)
    {
        List<KeyValuePair<string, string>> pairs = Pairs(path);
        // FindIndex gives -1 without an ENTITIES marker, and Skip(0) then scans from the first
        // pair.
        int start = pairs.FindIndex(p => p.Value == "ENTITIES");
        List<List<KeyValuePair<string, string>>> entities = new List<List<KeyValuePair<string, string>>>();
        foreach (KeyValuePair<string, string> p in pairs.Skip(start + 1).TakeWhile(p => p.Value != "ENDSEC"))
        {
            // A pair with code 0 opens a new entity, and every following pair joins it until the
            // next code 0. The ENDSEC value ends the scan.
            if (p.Key == "0") entities.Add(new List<KeyValuePair<string, string>>());
            entities.Last().Add(p);
        }
        // Entities are kept by the type in their opening code-0 pair. A lookup returns repeated
        // codes, such as the per-vertex 10 and 20, in file order.
        return entities.Where(e => e[0].Value == type).Select(e => e.ToLookup(p => p.Key, p => p.Value)).ToList();
    }

    [Fact]
    public void TheExportWritesTheVisibleShapesFiguresAndTexts()
    {
        // The button is found by its internal name, and its caption is checked on the next line.
        MenuButton export = sheet.ContextButtons(region).Single(b => b.Name == "modeller_exporttodxf");
        Assert.Equal("Export to DXF...", export.Text);
        Assert.True(sheet.ClickMenuButton(region, "modeller_exporttodxf"));
        // A single recorded filter shows the export asked for a path exactly once.
        Assert.Equal(new[] { "Autocad files (*.dxf)|*.dxf" }, asked);
        Assert.Equal("DXF file created.", region.Status);
        List<ILookup<string, string>> polylines = Entities(dxf, "LWPOLYLINE");
        // Group code 8 is the layer name.
        Assert.Equal(new[] { "polyline#1", "polyline#2" }, polylines.Select(p => p["8"].Single()));
        ILookup<string, string> box = polylines[0], pin = polylines[1];
        // Codes 10 and 20 hold each vertex's X and Y. The fifth vertex repeats the first, closing
        // the box.
        Assert.Equal(new[] { "-0.6", "-0.2", "-0.2", "-0.6", "-0.6" }, box["10"]);
        Assert.Equal(new[] { "0.3", "0.3", "0.1", "0.1", "0.3" }, box["20"]);
        // Code 70 holds the polyline flags, where 1 marks it closed. Code 62 is the colour number.
        Assert.Equal("1", box["70"].Single());
        Assert.Equal("5", box["62"].Single());
        // For the pin, code 39 is the thickness.
        Assert.Equal(new[] { "1", "1", "2" }, new[] { pin["70"].Single(), pin["62"].Single(), pin["39"].Single() });
        ILookup<string, string> text = Entities(dxf, "TEXT").Single();
        // Code 1 is the text string itself.
        Assert.Equal(new[] { "hi", "5", "text" }, new[] { text["1"].Single(), text["62"].Single(), text["8"].Single() });
        // Reached only when every assertion passed, since a failing assert leaves the method
        // first.
        File.Delete(dxf);
    }

    [Fact]
    public void AnExportIntoAMissingFolderSaysItFailed()
    {
        // A path in a missing folder makes the write fail. The region reports the failure in its
        // status, and the click returns normally.
        sheet.AskSavePath = filter => "/nonexistent-folder/out.dxf";
        sheet.ClickMenuButton(region, "modeller_exporttodxf");
        Assert.StartsWith("Export failed: ", region.Status);
    }

    [Fact]
    public void APredefinedLayoutDrawsItsShapesAndZooms()
    {
        Assert.True(sheet.ClickMenuButton(region, "Predifined layout/P"));
        Primitive drawn = Canvas.PredifinedPrimitives.Single();
        // The layout's primitive is kept in the predefined list with its own factor, apart from
        // the editable Primitives.
        Assert.Equal(new System.Drawing.RectangleF(-20, -10, 40, 20), drawn.Bounds);
        Assert.Equal(2, Canvas.PredefinedFactor);
        Assert.DoesNotContain(drawn, Canvas.Primitives);
        // Drawing a predefined layout never asks for a save path.
        Assert.Empty(asked);
    }

    [Fact]
    public void APredefinedLayoutWhosePrintValueChangesExportsOnEachEvaluation()
    {
        ((MathRegion)sheet.Regions[1]).Text = "P(M, s, dx, dy, t, mv, pr) := line(s := 50, pr := pr + 1, mat(1, 0, 0, 40, 20, 1, 1, 6), 3, 1)";
        // The P defined above increments pr on each evaluation. Clicking P exports once, and
        // Evaluate changes the print value, so it exports a second time.
        sheet.ClickMenuButton(region, "P");
        Assert.Single(asked);
        sheet.Evaluate();
        Assert.Equal(2, asked.Count);
        Assert.True(File.Exists(dxf));
        File.Delete(dxf);
    }

    [Fact]
    public void ADependentLayoutKeepsItsOwnShapesAndScalesM()
    {
        Assert.True(sheet.ClickMenuButton(region, "Dependent layout/L"));
        Assert.Empty(Canvas.Primitives);
        Assert.Equal(200, Canvas.CurrentLayout.Value.obj.ToDouble());
        // Value divided by Factor still prints as 200, which holds when Factor is 1.
        Assert.Equal("200", (Canvas.CurrentLayout.Value / Canvas.Factor).obj.ToString(2, 15, TalviMex.Math.Numeric.FractionsType.Decimal, false));
        WorksheetView view = new WorksheetView(sheet);
        System.Drawing.Point at = sheet.BoundsOf(region).Location;
        // Press on a palette button, drag into the canvas and release to place a shape. Offsets
        // are from the region's top-left corner on the sheet.
        view.MouseDownAt(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, at.X + 185, at.Y + 15, 0));
        view.MouseMoveAt(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 0, at.X + 105, at.Y + 85, 0));
        view.MouseUpAt(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, at.X + 105, at.Y + 85, 0));
        Primitive placed = Canvas.Primitives.Single();
        Assert.Equal(1, placed.LayoutId);
        string m = sheet.Regions.OfType<MathRegion>().Last().Result;
        // M's row for the new shape carries its UniqueId, so the expected text is built from it.
        Assert.Equal("mat(1, 40, -20, 80, 20, 1, 1, " + placed.UniqueId + ", 0, 0, 1, 10)", m);
    }

    [Fact]
    public void CtrlVPastesACopyOfTheModellerWhoseShapesMoveOnTheirOwn()
    {
        WorksheetView view = new WorksheetView(sheet);
        System.Drawing.Point at = sheet.BoundsOf(region).Location;
        // A click inside the region focuses it, so the clipboard keys act on it.
        view.MouseDownAt(new MouseEventArgs(MouseButtons.Left, 1, at.X + 150, at.Y + 10, 0));
        view.MouseUpAt(new MouseEventArgs(MouseButtons.Left, 1, at.X + 150, at.Y + 10, 0));
        // Paste reports false while nothing has been copied yet.
        Assert.False(view.Command(Keys.Control | Keys.V));
        Assert.True(view.Command(Keys.Control | Keys.C));
        Assert.True(view.Command(Keys.Control | Keys.V));
        DrawingCanvas copy = ((ModellerRegion)sheet.FocusedRegion).GetCanvas();
        // The pasted copy is appended as the last region and takes focus.
        Assert.Same(sheet.FocusedRegion, sheet.Regions.Last());
        Assert.Equal(Canvas.Primitives.Select(p => p.Bounds), copy.Primitives.Select(p => p.Bounds));
        Assert.Equal(Canvas.Templates.Select(t => t.Shape.Name), copy.Templates.Select(t => t.Shape.Name));
        // The next drag is placed relative to the copy's bounds, not the original's.
        at = sheet.BoundsOf(sheet.FocusedRegion).Location;
        view.MouseDownAt(new MouseEventArgs(MouseButtons.Left, 1, at.X + 46, at.Y + 56, 0));
        view.MouseMoveAt(new MouseEventArgs(MouseButtons.Left, 0, at.X + 96, at.Y + 106, 0));
        view.MouseUpAt(new MouseEventArgs(MouseButtons.Left, 1, at.X + 96, at.Y + 106, 0));
        Assert.NotEqual(-60, copy.Primitives[0].Bounds.X);
        // The original's first shape stays at X -60, so the copy owns its primitives instead of
        // sharing them.
        Assert.Equal(-60, Canvas.Primitives[0].Bounds.X);
    }
}

/*
 * Drives the modeller region of an example sheet through a worksheet view with simulated presses,
 * moves, releases, wheel turns, keys and context-menu clicks. Results are checked on the canvas
 * primitives and on M, the last math region's result. Mouse turns x, y pairs relative to the
 * region into one press, any moves and a release. Tests that change process-wide settings, such as
 * the shift flag or the decimal symbol, restore them in finally blocks. The properties dialog is
 * answered by a timer that polls the open forms.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TalviMex.Control;
using TalviMex.Manager;
using Xunit;

/// <summary>The modeller region of examples/Studio/modeller.xml (a Box at model (-60, -30) and a selected Pin at (10, -10)),
/// driven through the worksheet window's mouse, wheel, key and context-menu handling.</summary>
public class ModellerTests
{
    /// <summary>
    /// A new instance per test gives each test its own freshly evaluated sheet.
    /// </summary>
    readonly Worksheet sheet = Sheet.Example("modeller.xml");
    readonly WorksheetView view;
    readonly ModellerRegion region;

    public ModellerTests()
    {
        view = new WorksheetView(sheet);
        region = sheet.Regions.OfType<ModellerRegion>().Single();
    }

    DrawingCanvas Canvas { get { return region.GetCanvas(); } }
    /// <summary>
    /// Box and Pin are taken by position. After a placement or deletion, they name whatever sits
    /// first and second.
    /// </summary>
    Primitive Box { get { return Canvas.Primitives[0]; } }
    Primitive Pin { get { return Canvas.Primitives[1]; } }
    string M { get { return sheet.Regions.OfType<MathRegion>().Last().Result; } }

    /// <summary>A press, moves and a release at canvas points.</summary>
    void Mouse(params int[] xy)
    {
        System.Drawing.Point at = sheet.BoundsOf(region).Location;
        for (int i = 0; i < xy.Length; i += 2)
        {
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, at.X + xy[i], at.Y + xy[i + 1], 0);
            if (i == 0) view.MouseDownAt(e);
            else view.MouseMoveAt(e);
            if (i == xy.Length - 2) view.MouseUpAt(e);
        }
    }

    [Fact]
    public void MPrintsOneRowPerShape()
    {
        // M holds one row per shape followed by the row and column counts. Here that is 2 rows of
        // 10 values, 20 elements in all.
        Assert.Equal("mat(1, -40, 20, 40, 20, 0, 0, 1, 0, 0, 2, 20, 0, 20, 20, 1, 0, 2, mat(5*'m, 1, 1), 0, 2, 10)", M);
    }

    [Fact]
    public void InsertAddsAModellerThatAsksForItsInputAndTakesTemplatesFromItsMenu()
    {
        // The input prompt answers N without a dialog.
        view.AskInput = () => "N";
        // The region is inserted through the modeller plug-in's first menu item.
        RegionBase added = view.Insert(Worksheet.RegionPlugins.Single(p => p.TagName == "modeller").MenuItems[0]);
        Assert.Equal("N", ((ModellerRegion)added).Input);
        Assert.True(sheet.ClickMenuButton(added, "T"));
        Assert.Equal(new[] { "Box", "Pin" }, ((ModellerRegion)added).GetCanvas().Templates.Select(t => t.Shape.Name));
    }

    [Fact]
    public void APaletteButtonDraggedIntoTheCanvasPlacesAShape()
    {
        // Dragging from a palette button places a third shape from template 0, 40 by 10. M's
        // trailer becomes 3 rows of 10 columns.
        Mouse(185, 15, 100, 120);
        Assert.Equal(3, Canvas.Primitives.Count);
        Assert.Equal(0, Canvas.Primitives[2].TemplateId);
        Assert.Equal(new System.Drawing.SizeF(40, 10), Canvas.Primitives[2].Bounds.Size);
        Assert.EndsWith(", 3, 10)", M);
    }

    [Fact]
    public void DraggingMovesAShapeThatSnapsToAnotherShapesEdgeUnlessShiftIsHeld()
    {
        // The Pin starts at X 10, and a 28-pixel drag left would put it near -18. It snaps to -20,
        // the Box's right edge: -60 plus width 40.
        Mouse(105, 75, 77, 75);
        Assert.Equal(-20, Pin.Bounds.X);
        try
        {
            // The shift flag is process-wide, so the finally clears it even when an assert fails.
            GlobalParams.IsShiftKeyPressed = true;
            // With shift held, two 2-pixel moves take the Pin from -20 to -16 with no snap.
            Mouse(75, 75, 77, 75, 79, 75);
            Assert.Equal(-16, Pin.Bounds.X);
        }
        finally { GlobalParams.IsShiftKeyPressed = false; }
        // The Pin's row shows its centre: -16 plus half its width of 20 gives -6.
        Assert.StartsWith("mat(1, -40, 20, 40, 20, 0, 0, 1, 0, 0, 2, -6, 0,", M);
    }

    [Fact]
    public void TheHandlesResizeAShape()
    {
        // The first click selects the Box and shows its handles. The second drag pulls a handle.
        Mouse(45, 55, 45, 55);
        Mouse(63, 63, 83, 73);
        Assert.Equal(new System.Drawing.SizeF(58, 28), Box.Bounds.Size);
    }

    [Fact]
    public void DeleteRemovesTheSelectedShapeAndItsChildren()
    {
        // Making the Pin a child of the Box means that deleting the Box removes both.
        Pin.ParentId = Box.UniqueId;
        Mouse(45, 55, 45, 55);
        Assert.True(view.Command(Keys.Delete));
        Assert.Empty(Canvas.Primitives);
        // With no shapes left, M prints as 0.
        Assert.Equal("0", M);
    }

    [Fact]
    public void TheArrowKeysMoveTheSelectedShapeBy10()
    {
        Mouse(45, 55, 45, 55);
        // Right, then Down, each move the Box by 10, taking it from (-60, -30) to (-50, -20).
        view.Command(Keys.Right);
        view.Command(Keys.Down);
        Assert.Equal(new System.Drawing.PointF(-50, -20), Box.Bounds.Location);
    }

    [Fact]
    public void TheWheelZoomsAndTheMenuTogglesThePaletteAndTheScale()
    {
        Mouse(45, 55, 45, 55);
        // One wheel notch of 120 sets UserFactor to 1.25.
        view.WheelAt(new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
        Assert.Equal(1.25f, Canvas.UserFactor);
        // Both toggles start on, so one click each turns them off.
        Assert.True(sheet.ClickMenuButton(region, "Show templates"));
        Assert.True(sheet.ClickMenuButton(region, "Show scale"));
        Assert.False(region.DrawTemplates);
        Assert.False(region.DrawScale);
    }

    [Fact]
    public void ADoubleClickOpensThePropertiesWhoseUnitsConvertAndWhoseOkMovesTheShape()
    {
        string lenInMm = null;
        string[] titles = null;
        // The modal dialog runs a message loop, so this timer ticks while the dialog is open. It
        // polls every 100 ms until the form shows, then stops.
        Timer answer = new Timer { Interval = 100 };
        answer.Tick += (s, e) =>
        {
            Form form = Application.OpenForms.OfType<ShapeProperties>().FirstOrDefault();
            if (form == null) return;
            answer.Stop();
            Control[] controls = form.Controls.Cast<Control>().ToArray();
            titles = controls.OfType<Label>().Select(l => l.Text).ToArray();
            // Controls are found by position from their label. The units box sits one before the
            // len label, and the value box two before it.
            int len = System.Array.FindIndex(controls, c => c is Label && c.Text == "len");
            ComboBox units = (ComboBox)controls[len - 1];
            units.SelectedIndex = units.Items.IndexOf("mm");
            // Read after the unit switch, so it shows len in mm: 5 m gives 5000.
            lenInMm = controls[len - 2].Text;
            controls[System.Array.FindIndex(controls, c => c is Label && c.Text == "X coordinate") - 2].Text = "30";
            // Setting DialogResult closes the modal form as OK.
            form.DialogResult = DialogResult.OK;
        };
        answer.Start();
        // Two clicks on the Pin make a double-click, which opens the dialog.
        Mouse(105, 75);
        Mouse(105, 75);
        Assert.Equal(new[] { "X coordinate", "Y coordinate", "Width", "Length", "len" }, titles);
        Assert.Equal("5000", lenInMm);
        // The entered X of 30 is the centre, so the left edge becomes 30 minus half the width of
        // 20, which is 20. The stored value stays 5 because only the unit shown changed.
        Assert.Equal(20, Pin.Bounds.X);
        Assert.Equal(5, Pin.Values[0]);
        Assert.Contains(", 2, 30, 0, 20, 20,", M);
    }

    [Fact]
    public void SavingKeepsTemplatesShapesZoomAndToggles()
    {
        Pin.ParentId = Box.UniqueId;
        Canvas.UserFactor = 2;
        region.DrawScale = false;
        // Saved among the examples under a random name and removed in the finally.
        string path = Path.Combine(Sheet.Examples, "saved-" + Path.GetRandomFileName() + ".xml");
        try
        {
            sheet.Save(path);
            Worksheet again = Worksheet.Load(path);
            again.Evaluate();
            ModellerRegion loaded = again.Regions.OfType<ModellerRegion>().Single();
            DrawingCanvas canvas = loaded.GetCanvas();
            Assert.Equal(2, canvas.Templates.Count);
            Assert.Equal(Canvas.Primitives.Select(p => p.Bounds), canvas.Primitives.Select(p => p.Bounds));
            Assert.Equal(new[] { Box.UniqueId, Pin.UniqueId }, canvas.Primitives.Select(p => p.UniqueId));
            // The parent link and the parameter value survive a save and reload.
            Assert.Equal(Box.UniqueId, canvas.Primitives[1].ParentId);
            Assert.Equal(new[] { 5.0 }, canvas.Primitives[1].Values);
            Assert.Equal(2, canvas.UserFactor);
            Assert.False(loaded.DrawScale);
            Assert.True(loaded.DrawTemplates);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AFigureWithANonNumericPointIsFilledAndExportedWithoutIt()
    {
        // The template's first point is the string "x". The figure is still filled, which is
        // checked by the yellow pixel, and the DXF export still succeeds.
        Worksheet bar = Sheet.Open("<math>T := sys(mat(\"Bar\", mat(mat(\"x\", 0, 0, 0, 40, 20, 0, 20, 4, 2), \"black\", 1, \"yellow\", 1, 4), 2, 1), 1, 1)</math>"
            + "<region tag=\"modeller\" templates=\"T\"><shapes><shape template=\"0\" x=\"-20\" y=\"-10\" width=\"40\" height=\"20\" /></shapes><input>M</input></region>");
        bar.Evaluate();
        ModellerRegion modeller = bar.Regions.OfType<ModellerRegion>().Single();
        using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(200, 150))
        {
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                modeller.OnPaint(new PaintEventArgs(g, new System.Drawing.Rectangle(0, 0, 200, 150)));
            Assert.Equal(System.Drawing.Color.Yellow.ToArgb(), bitmap.GetPixel(70, 82).ToArgb());
        }
        string dxf = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxf");
        bar.AskSavePath = filter => dxf;
        bar.ClickMenuButton(modeller, "modeller_exporttodxf");
        Assert.Equal("DXF file created.", modeller.Status);
        File.Delete(dxf);
    }

    [Fact]
    public void ParamsWrittenBackToBackAllLoadAndAShapeWithoutItsTemplateWritesNoValues()
    {
        // Both back-to-back param elements load as 5 and 6. Nothing defines T, so after evaluation
        // the shape's row in M carries zeros for its values.
        Worksheet gone = Sheet.Open("<region tag=\"modeller\" templates=\"T\"><shapes><shape template=\"1\" uid=\"2\"><param>5</param><param>6</param></shape></shapes><input>M</input></region><math>M =</math>");
        ModellerRegion modeller = gone.Regions.OfType<ModellerRegion>().Single();
        Assert.Equal(new[] { 5.0, 6.0 }, modeller.GetCanvas().Primitives[0].Values);
        gone.Evaluate();
        Assert.EndsWith(", 0, 0, 2, 0, 0, 1, 10)", ((MathRegion)gone.Regions[1]).Result);
    }

    [Fact]
    public void AUnitlessParameterReadsTheAppDecimalSymbol()
    {
        System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        try
        {
            // With the invariant culture, only the app's comma symbol decides how 2.5 is written
            // and read back.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            GlobalParams.DecimalSymbol = ',';
            using (ShapeProperties form = new ShapeProperties("Pin"))
            {
                int unit;
                form.AddProperty("k", 2.5f, TalviMex.Math.Symbolic.Constants.One, -1, true);
                Assert.Equal(2.5f, form.GetProperty("k", out unit));
            }
        }
        finally
        {
            // Both settings are global and are restored even when an assert fails.
            GlobalParams.DecimalSymbol = '.';
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ARegionWithoutItsInputShowsItsErrorAndTheSheetGoesOn()
    {
        // With input # the region fails with the error Common. The next region still evaluates
        // perc(50) to 0.5.
        Worksheet hash = Sheet.Open("<region tag=\"modeller\"><shapes/><input>#</input></region><math>perc(50) =</math>");
        hash.Evaluate();
        Assert.Equal("Common", hash.Regions[0].ErrorText);
        Assert.Equal("0.5", ((MathRegion)hash.Regions[1]).Result);
    }
}

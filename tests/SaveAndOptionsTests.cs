/*
 * Tests saving a worksheet as PDF, refusing an extension that no plug-in saves, and the Options
 * dialog. The PDF is read back to count its pages and inspect the single image on the first page.
 * Answer shows the dialog through Program.Choose while a timer finds the open form, records the
 * listed sheets, picks one, ticks boxes and clicks a button. Choose then returns a summary of what
 * was picked.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TalviMex.Control;
using Xunit;

public class SaveAndOptionsTests
{
    [Fact]
    public void SavingAsPdfDrawsTheRegionsPageByPage()
    {
        // Fifty math regions overflow one page, so the PDF has two.
        Worksheet sheet = Sheet.Open(string.Concat(Enumerable.Range(1, 50).Select(i => "<math>perc(" + i + ") =</math>")));
        sheet.Evaluate();
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
        sheet.SaveAs(path);
        using (PdfDocument pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(2, pdf.PageCount);
            PdfPage page = pdf.Pages[0];
            // The page size is in points. The embedded image's pixel size, 1588 over 595.5, is
            // about 2.67 pixels per point.
            Assert.Equal(new[] { 595.5, 842.25 }, new[] { page.Width.Point, page.Height.Point });
            // Single requires exactly one image object on the page.
            PdfDictionary image = (PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)page.Resources.Elements.GetDictionary("/XObject").Elements.Values.Single()).Value;
            Assert.Equal(new[] { 1588, 2246 }, new[] { image.Elements.GetInteger("/Width"), image.Elements.GetInteger("/Height") });
        }
        File.Delete(path);
    }

    [Fact]
    public void AnExtensionThatNoPluginSavesIsRefused()
    {
        Worksheet sheet = Sheet.Open("<math>perc(1) =</math>");
        Assert.Equal("no plug-in saves .doc files", Assert.Throws<NotSupportedException>(() => sheet.SaveAs(Path.Combine(Path.GetTempPath(), "out.doc"))).Message);
    }

    /// <summary>Answers the Options dialog once it shows: ticks the boxes named, then clicks the button named.</summary>
    static string Answer(string button, int sheet, params string[] boxes)
    {
        string[] listed = null;
        Timer answer = new Timer { Interval = 100 };
        answer.Tick += (s, e) =>
        {
            Form form = Application.OpenForms.OfType<ExcelFileType.Options>().FirstOrDefault();
            if (form == null) return;
            answer.Stop();
            // Controls are looked up by name. The combo box must list the names passed to Choose.
            ComboBox sheets = (ComboBox)form.Controls["cbWorksheets"];
            listed = sheets.Items.Cast<string>().ToArray();
            sheets.SelectedIndex = sheet;
            foreach (string box in boxes) ((CheckBox)form.Controls[box]).Checked = true;
            ((Button)form.Controls[button]).PerformClick();
        };
        answer.Start();
        // Choose stays in the modal dialog until the timer clicks a button.
        string chosen = Program.Choose(new[] { "Sheet1", "Sheet2" });
        Assert.Equal(new[] { "Sheet1", "Sheet2" }, listed);
        return chosen;
    }

    [Fact]
    public void TheOptionsDialogTellsTheSheetAndTheBoxesChosenOnOk()
    {
        Assert.Equal("OK: sheet Sheet2; units yes; descriptions no; collapsed area no; worksheet title yes", Answer("btnOK", 1, "cbUnits", "cbWorksheetTitle"));
    }

    [Fact]
    public void TheOptionsDialogChoosesNothingOnCancel()
    {
        Assert.Equal("Cancel: nothing was chosen", Answer("btnCancel", 1, "cbUnits"));
    }
}

// Shows the Options dialog with the sheet names given on the command line and prints the choices made.
using System;
using System.Windows.Forms;
using ExcelFileType;

public static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Console.WriteLine(Choose(args));
    }

    /// <summary>Shows the dialog with the sheets in its list and tells what was chosen.</summary>
    public static string Choose(string[] sheets)
    {
        using (Options options = new Options())
        {
            options.cbWorksheets.Items.AddRange(sheets);
            if (sheets.Length > 0) options.cbWorksheets.SelectedIndex = 0;
            if (options.ShowDialog() != DialogResult.OK) return "Cancel: nothing was chosen";
            Func<CheckBox, string> box = b => b.Checked ? "yes" : "no";
            return "OK: sheet " + options.cbWorksheets.SelectedItem + "; units " + box(options.cbUnits) + "; descriptions " + box(options.cbDescriptions)
                + "; collapsed area " + box(options.cbCollapsedArea) + "; worksheet title " + box(options.cbWorksheetTitle);
        }
    }
}

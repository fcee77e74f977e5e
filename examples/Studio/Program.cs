// The host's part: Studio.exe SHEET evaluates the worksheet and prints each evaluation and each error;
// --window opens the worksheet window; --save OUT saves the evaluated worksheet.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TalviMex;
using TalviMex.Control;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Studio.exe SHEET [--window] [--save OUT]");
            return 2;
        }
        // The culture is fixed before any plug-in loads, so any formatting that depends on the
        // current culture uses the invariant '.' separator.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        // Plug-ins come from the executable's folder and must be loaded before evaluation, since
        // the evaluator hands calls to them.
        PluginManager.Load(AppDomain.CurrentDomain.BaseDirectory);
        Worksheet sheet = Worksheet.Load(args[0]);
        sheet.Evaluate();
        // Math regions print when they have a result or an error; other regions print only with a
        // non-empty error, and each such region is cast to RegionEvaluable.
        foreach (RegionBase region in sheet.Regions)
            if (region is MathRegion && (((MathRegion)region).Result != null || region.ErrorText != null))
                Console.WriteLine(region);
            else if (!(region is MathRegion) && !string.IsNullOrEmpty(region.ErrorText))
                Console.WriteLine(Worksheet.TagOf(region) + " region " + ((RegionEvaluable)region).Input + "  Error: " + region.ErrorText);
        int save = Array.IndexOf(args, "--save");
        // A --save with no following path is ignored; a NotSupportedException while saving exits
        // with 1 before any window opens.
        if (save >= 0 && save + 1 < args.Length)
        {
            try { sheet.SaveAs(args[save + 1]); }
            catch (NotSupportedException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
        if (args.Contains("--window"))
            Application.Run(new WorksheetWindow(sheet));
        return 0;
    }
}

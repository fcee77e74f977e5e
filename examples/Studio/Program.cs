// The host's part: Studio.exe SHEET evaluates the worksheet and prints each evaluation and each error.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TalviMex;
using TalviMex.Control;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Studio.exe SHEET");
            return 2;
        }
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        PluginManager.Load(AppDomain.CurrentDomain.BaseDirectory);
        Worksheet sheet = Worksheet.Load(args[0]);
        sheet.Evaluate();
        foreach (MathRegion math in sheet.Regions.OfType<MathRegion>())
            if (math.Result != null || math.Error != null) Console.WriteLine(math);
        return 0;
    }
}

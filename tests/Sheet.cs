using System.IO;
using System.Linq;
using TalviMex;
using TalviMex.Control;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A worksheet evaluated by the host with the plug-ins loaded from beside the tests, as Studio loads them.</summary>
static class Sheet
{
    static Sheet()
    {
        PluginManager.Load(Path.GetDirectoryName(new System.Uri(typeof(Sheet).Assembly.CodeBase).LocalPath));
    }

    public static readonly string Examples = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(Sheet).Assembly.CodeBase).LocalPath), "../../../../examples/Studio"));

    /// <summary>An example worksheet, evaluated.</summary>
    public static Worksheet Example(string file)
    {
        Worksheet sheet = Worksheet.Load(Path.Combine(Examples, file));
        sheet.Evaluate();
        return sheet;
    }

    public static Worksheet Open(string body)
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
        File.WriteAllText(path, "<worksheet>" + body + "</worksheet>");
        return Worksheet.Load(path);
    }

    /// <summary>Evaluates math lines and returns what the last one shows (its value or its error).</summary>
    public static string Eval(params string[] lines)
    {
        Worksheet sheet = Open(string.Concat(lines.Select(l => "<math>" + System.Security.SecurityElement.Escape(l) + "</math>")));
        sheet.Evaluate();
        MathRegion last = sheet.Regions.OfType<MathRegion>().Last();
        return last.ErrorText != null ? "Error: " + last.ErrorText : last.Result;
    }
}

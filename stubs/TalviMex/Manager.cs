// Stand-in for the TalviMex Studio host (not part of this project): terms, term infos, plug-in interfaces,
// the built-in function names, errors and global settings that the plug-ins use.
using System;
using System.Globalization;

namespace TalviMex.Manager
{
    /// <summary>Operand kinds share one value under the names the plug-ins use.</summary>
    public enum TermType { Number, Numeric = Number, Constant = Number, Value = Number, Expression = Number, Operator, Function }

    public enum FunctionSections { None, Unknown, Primitives, Strings, Arithmetic }

    public enum ArgumentSections { Term, LastVectorArg, Number, LocalVariable, Variable, String, Lists, Matrix, Multiple }

    public enum OptimizationType { None, NumericAndFind }

    /// <summary>One postfix term: operands first, then the operator or function taking ChildCount of them.</summary>
    public class Term
    {
        public static readonly Term Empty = new Term("", TermType.Number, 0);
        public string Text;
        public TermType Type;
        public int ChildCount;

        public Term(string text, TermType type, int childCount)
        {
            Text = text;
            Type = type;
            ChildCount = childCount;
        }

        public Term(Term term) : this(term.Text, term.Type, term.ChildCount) { }

    }

    public class ArgumentInfo
    {
        public ArgumentSections Section;
        public ArgumentInfo(ArgumentSections section) { Section = section; }
    }

    public class TermInfo
    {
        public string Text;
        public TermType Type;
        public string Description;
        public FunctionSections Section;
        public ArgumentInfo[] Arguments;

        public TermInfo(string text, TermType type, string description, FunctionSections section, bool preview, params ArgumentInfo[] arguments)
        {
            Text = text;
            Type = type;
            Description = description;
            Section = section;
            Arguments = arguments;
        }
    }

    public class AssemblyInfo
    {
        public string Name;
        public Version Version;
        public Guid Guid;
        public string FileName;
        public AssemblyInfo(string name, Version version, Guid guid) { Name = name; Version = version; Guid = guid; }
        public AssemblyInfo(string name, string fileName) { Name = name; FileName = fileName; }
    }

    public interface IPlugin : IDisposable
    {
        AssemblyInfo[] Dependences { get; }
        void Initialize();
    }

    public interface IPluginHandleEvaluation : IPlugin
    {
        TermInfo[] TermsHandled { get; }
    }

    public interface IPluginLowLevelEvaluation : IPluginHandleEvaluation
    {
        bool ExpressionEvaluation(Term root, Term[][] args, ref TalviMex.Math.Store context, ref Term[] result);
    }

    /// <summary>Names of the built-in functions.</summary>
    public static class Functions
    {
        public const string Log = "log", Nthroot = "nthroot", El = "el", Matrix = "matrix", Eval = "eval", Mat = "mat",
            Sys = "sys", Abs = "abs", Round = "round", If = "if", Floor = "floor", Sqrt = "sqrt", Transpose = "transpose",
            Tr = "tr", Length = "length", Stack = "stack", Augment = "augment", Line = "line";
    }

    public enum Errors { Common, IllegalArgument, UndefinedValue, UndefinedFunction, RegionRuntime }

    public class EvaluationException : Exception
    {
        public EvaluationException(Errors error) : this(error, null) { }
        public EvaluationException(Errors error, string detail) : base(detail == null ? error.ToString() : error + ": " + detail) { }
    }

    public class RegionException : Exception
    {
        public RegionException(Errors error, int index, Term term) : base(term == null ? error.ToString() : error + ": " + term.Text) { }
    }

    public static class GlobalParams
    {
        public static char DecimalSymbol = '.', DecimalSymbolStandard = '.', ArgumentsSeparator = ',', ArgumentsSeparatorStandard = ',';
        public static char DecimalSymbolSystem { get { return CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0]; } }
        public static readonly System.Collections.Generic.Dictionary<int, string> StringsGUI = new System.Collections.Generic.Dictionary<int, string> { { 76, "Export to DXF" } };
        /// <summary>Set by the worksheet window from the keyboard.</summary>
        public static bool IsShiftKeyPressed;

        /// <summary>The colour of a name such as "red" (quoted or not).</summary>
        public static System.Drawing.Color GetColorByName(string name) { return System.Drawing.Color.FromName(name.Trim('"')); }
        public static string CurLang3Letter = "ENG";
    }

    public static class MathMethods
    {
        /// <summary>A number written out in full (15 significant digits, no exponent where it fits).</summary>
        public static string LongNumber(double d)
        {
            if (double.IsPositiveInfinity(d)) return "∞";
            if (double.IsNegativeInfinity(d)) return "-∞";
            if (!double.IsNaN(d) && System.Math.Abs(d) < 7.9e27)
                return ((decimal)d).ToString(CultureInfo.InvariantCulture);
            return d.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}

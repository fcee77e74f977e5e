// Stand-in for the TalviMex Studio host (not part of this project): the values that evaluation gives
// (numbers with units, strings, matrices) and the units they carry.
using System;
using System.Collections.Generic;
using System.Linq;
using TalviMex.Manager;
using TalviMex.Math.Symbolic;

namespace TalviMex.Math.Numeric
{
    public enum FractionsType { Decimal, Improper }

    public abstract class BaseEntry
    {
        public MItem Units = Constants.One;
        public abstract double ToDouble();

        /// <summary>The value as text with its units, to the given significant digits.</summary>
        public string ToString(int decimals, int digits, FractionsType fractions, bool exponent)
        {
            return Converter.ToString(ToTerms());
        }

        /// <summary>The value as postfix terms; matrices and systems end in Function terms.</summary>
        public Term[] ToTerms() { return ToTerms(TermType.Function); }

        internal abstract Term[] ToTerms(TermType containerType);
    }

    public class TDouble : BaseEntry
    {
        public double D;
        public bool isText;
        public string Text;

        public TDouble(double d, MItem units) { D = d; Units = units; }
        public TDouble(string text) { isText = true; Text = text; }

        public override double ToDouble()
        {
            if (isText) throw new EvaluationException(Errors.IllegalArgument, "text is not a number");
            return D;
        }

        internal override Term[] ToTerms(TermType containerType)
        {
            Term value = new Term(isText ? "\"" + Text + "\"" : MathMethods.LongNumber(D), TermType.Number, 0);
            if (Units == Constants.One) return new[] { value };
            return new[] { value }.Concat(Units.ToTerms()).Concat(new[] { new Term("*", TermType.Operator, 2) }).ToArray();
        }
    }

    /// <summary>A fraction; evaluation here gives decimal numbers only.</summary>
    public class TFraction : TDouble
    {
        public TFraction(double d, MItem units) : base(d, units) { }
    }

    public class TMatrix : BaseEntry
    {
        public TNumber[,] unit;
        /// <summary>Written as sys rather than mat.</summary>
        public bool IsSystem;

        public TMatrix(int rows, int cols)
        {
            unit = new TNumber[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++) unit[i, j] = new TNumber(0);
        }

        public TNumber this[int row, int col] { get { return unit[row, col]; } set { unit[row, col] = value; } }

        public override double ToDouble()
        {
            if (unit.Length == 1) return unit[0, 0].obj.ToDouble();
            throw new EvaluationException(Errors.IllegalArgument, "a matrix is not a number");
        }

        internal override Term[] ToTerms(TermType containerType)
        {
            List<Term> terms = new List<Term>();
            foreach (TNumber n in unit) terms.AddRange(n.obj.ToTerms(containerType));
            terms.Add(new Term(unit.GetLength(0).ToString(), TermType.Number, 0));
            terms.Add(new Term(unit.GetLength(1).ToString(), TermType.Number, 0));
            terms.Add(new Term(IsSystem ? Functions.Sys : Functions.Mat, containerType, unit.Length + 2));
            return terms.ToArray();
        }
    }

    public class TNumber
    {
        public BaseEntry obj;

        /// <summary>The number 1.</summary>
        public TNumber() : this(1) { }
        public TNumber(double value) : this(new TDouble(value, Constants.One)) { }
        public TNumber(BaseEntry obj) { this.obj = obj; }
        public TNumber(double numerator, double denominator) : this(numerator / denominator) { }

        /// <summary>The number of rows (1 for a single value).</summary>
        public TNumber Rows()
        {
            TMatrix m = obj as TMatrix;
            return new TNumber(m == null ? 1 : m.unit.GetLength(0));
        }

        public static implicit operator TNumber(double d) { return new TNumber(d); }
        public static bool operator ==(TNumber a, double b) { return !ReferenceEquals(a, null) && a.obj is TDouble && !((TDouble)a.obj).isText && ((TDouble)a.obj).D == b; }
        public static bool operator !=(TNumber a, double b) { return !(a == b); }
        public static explicit operator TMatrix(TNumber n)
        {
            if (n.obj is TMatrix) return (TMatrix)n.obj;
            TMatrix m = new TMatrix(1, 1);
            m.unit[0, 0] = n;
            return m;
        }

        public static TNumber operator +(TNumber a, TNumber b) { return Arith.Apply("+", a, b); }
        public static TNumber operator -(TNumber a, TNumber b) { return Arith.Apply("-", a, b); }
        public static TNumber operator *(TNumber a, TNumber b) { return Arith.Apply("*", a, b); }
        public static TNumber operator /(TNumber a, TNumber b) { return Arith.Apply("/", a, b); }
        public static TNumber operator -(TNumber a) { return Arith.Map(a, d => new TDouble(-d.D, d.Units)); }
    }

    public class TermResult : TNumber
    {
        public TermResult(BaseEntry obj) : base(obj) { }
    }

    /// <summary>The arithmetic of values: units combine, a scalar meets a matrix element by element.</summary>
    internal static class Arith
    {
        static TDouble Number(TNumber n)
        {
            TDouble d = n.obj as TDouble;
            if (d == null || d.isText) throw new EvaluationException(Errors.IllegalArgument, "a number is expected");
            return d;
        }

        public static TNumber Map(TNumber a, Func<TDouble, TDouble> f)
        {
            TMatrix m = a.obj as TMatrix;
            if (m == null) return new TNumber(f(Number(a)));
            TMatrix r = new TMatrix(m.unit.GetLength(0), m.unit.GetLength(1));
            for (int i = 0; i < r.unit.GetLength(0); i++)
                for (int j = 0; j < r.unit.GetLength(1); j++) r.unit[i, j] = Map(m.unit[i, j], f);
            return new TNumber(r);
        }

        public static TNumber Apply(string op, TNumber a, TNumber b)
        {
            TMatrix ma = a.obj as TMatrix, mb = b.obj as TMatrix;
            if (ma != null && mb != null)
            {
                int rows = ma.unit.GetLength(0), cols = mb.unit.GetLength(1);
                if (op == "*")
                {
                    if (ma.unit.GetLength(1) != mb.unit.GetLength(0)) throw new EvaluationException(Errors.IllegalArgument, "matrix sizes do not match");
                    TMatrix p = new TMatrix(rows, cols);
                    for (int i = 0; i < rows; i++)
                        for (int j = 0; j < cols; j++)
                        {
                            TNumber s = ma.unit[i, 0] * mb.unit[0, j];
                            for (int k = 1; k < ma.unit.GetLength(1); k++) s = s + ma.unit[i, k] * mb.unit[k, j];
                            p.unit[i, j] = s;
                        }
                    return new TNumber(p);
                }
                if (op != "+" && op != "-" || rows != mb.unit.GetLength(0) || ma.unit.GetLength(1) != cols)
                    throw new EvaluationException(Errors.IllegalArgument, "matrix sizes do not match");
                TMatrix r = new TMatrix(rows, cols);
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++) r.unit[i, j] = Apply(op, ma.unit[i, j], mb.unit[i, j]);
                return new TNumber(r);
            }
            if (ma != null) return Map(a, x => Number(Apply(op, new TNumber(x), b)));
            if (mb != null) return Map(b, y => Number(Apply(op, a, new TNumber(y))));
            TDouble da = Number(a), db = Number(b);
            switch (op)
            {
                case "+":
                case "-":
                    if (da.Units != db.Units) throw new EvaluationException(Errors.IllegalArgument, "units do not match");
                    return new TNumber(new TDouble(op == "+" ? da.D + db.D : da.D - db.D, da.Units));
                case "*": return new TNumber(new TDouble(da.D * db.D, da.Units * db.Units));
                case "/": return new TNumber(new TDouble(da.D / db.D, da.Units / db.Units));
                case "^":
                    if (db.Units != Constants.One) throw new EvaluationException(Errors.IllegalArgument, "an exponent has no units");
                    return new TNumber(new TDouble(System.Math.Pow(da.D, db.D), da.Units.Power((int)db.D)));
                case "≡":
                    return new TNumber(da.D == db.D && da.Units == db.Units ? 1 : 0);
            }
            throw new EvaluationException(Errors.Common, "unknown operator " + op);
        }
    }
}

namespace TalviMex.Math.Symbolic
{
    /// <summary>A product of units with their powers, such as 'm or 'm^2; empty is the number 1.</summary>
    public class MItem
    {
        readonly SortedDictionary<string, int> powers = new SortedDictionary<string, int>(StringComparer.Ordinal);

        public MItem() { }
        public MItem(string unit) { powers[unit] = 1; }

        MItem Combine(MItem other, int sign)
        {
            MItem r = new MItem();
            foreach (var p in powers) r.powers[p.Key] = p.Value;
            foreach (var p in other.powers)
            {
                int v = (r.powers.ContainsKey(p.Key) ? r.powers[p.Key] : 0) + sign * p.Value;
                if (v == 0) r.powers.Remove(p.Key); else r.powers[p.Key] = v;
            }
            return r;
        }

        public MItem Power(int n)
        {
            MItem r = new MItem();
            if (n != 0) foreach (var p in powers) r.powers[p.Key] = p.Value * n;
            return r;
        }

        public static MItem operator *(MItem a, MItem b) { return a.Combine(b, 1); }
        public static MItem operator /(MItem a, MItem b) { return a.Combine(b, -1); }
        public static bool operator ==(MItem a, MItem b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return ReferenceEquals(a, b);
            return a.ToString() == b.ToString();
        }
        public static bool operator !=(MItem a, MItem b) { return !(a == b); }
        public static bool operator ==(MItem a, double b) { return a == Constants.One && b == 1; }
        public static bool operator !=(MItem a, double b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is MItem && this == (MItem)obj; }
        public override int GetHashCode() { return ToString().GetHashCode(); }

        public override string ToString()
        {
            if (powers.Count == 0) return "1";
            return string.Join("*", powers.Select(p => p.Value == 1 ? p.Key : p.Key + "^" + (p.Value < 0 ? "(" + p.Value + ")" : p.Value.ToString())));
        }

        public Term[] ToTerms() { return Converter.ToTerms(ToString()); }
    }

    public static class Constants
    {
        public static readonly MItem One = new MItem();
    }

    public class UnitInfo
    {
        public string Type;
        /// <summary>The unit in base units, as terms.</summary>
        public Term[] Relation;
        public double Factor;

        public UnitInfo(string type, double factor)
        {
            Type = type;
            Factor = factor;
            Relation = Converter.ToTerms(MathMethods.LongNumber(factor) + "*'m");
        }

        public static readonly Dictionary<string, UnitInfo> BuiltInUnitsLinear = new Dictionary<string, UnitInfo>
        {
            { "'m", new UnitInfo("length", 1) }, { "'cm", new UnitInfo("length", 0.01) },
            { "'mm", new UnitInfo("length", 0.001) }, { "'km", new UnitInfo("length", 1000) },
        };
    }
}

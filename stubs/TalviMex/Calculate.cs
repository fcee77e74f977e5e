// Stand-in for the TalviMex Studio host (not part of this project): the numeric evaluator of postfix terms.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalviMex.Manager;
using TalviMex.Math.Symbolic;

namespace TalviMex.Math.Numeric
{
    public static class Expression
    {
        /// <summary>The value of the terms, or an EvaluationException.</summary>
        public static TermResult Calculate(Term[] terms, Store store)
        {
            return new TermResult(Eval(Node.Parse(terms), store).obj);
        }

        static TNumber Eval(Node n, Store store)
        {
            Term t = n.Term;
            string s = t.Text;
            int count = t.ChildCount;
            if (count == 0 && t.Type != TermType.Function) return Operand(s, store);
            if (s == ":=" && count == 2) return Define(n, store);
            if (s == Functions.If && count == 3)
                return Eval(n.Args[Eval(n.Args[0], store).obj.ToDouble() != 0 ? 1 : 2], store);
            Term[] handled = PluginManager.Evaluate(n, ref store);
            if (handled != null) return Eval(Node.Parse(handled), store);
            if (s == Functions.Line && count >= 2)
            {
                TNumber last = null;
                for (int i = 0; i < count - 2; i++) last = Eval(n.Args[i], store);
                return last;
            }
            Definition f = store.Find(s, count);
            if (f != null && f.IsFunction)
            {
                Definition[] bound = new Definition[count];
                for (int i = 0; i < count; i++)
                    bound[i] = new Definition(f.Variables[i].Text, Eval(n.Args[i], store).obj.ToTerms(), new Term[0]);
                store.Bind(bound);
                try { return Eval(Node.Parse(f.Answer), store); }
                finally { store.Unbind(bound); }
            }
            TNumber[] a = n.Args.Select(x => Eval(x, store)).ToArray();
            if (t.Type != TermType.Function && "+-*/^≡".Contains(s) && s.Length == 1 && count == 2) return Arith.Apply(s, a[0], a[1]);
            if (s == "-" && count == 1) return -a[0];
            switch (s + "/" + count)
            {
                case Functions.Eval + "/1": return a[0];
                case Functions.Sqrt + "/1": return Map(a[0], x => System.Math.Sqrt(x), 2);
                case Functions.Abs + "/1": return Map(a[0], System.Math.Abs, 1);
                case Functions.Floor + "/1": return Map(a[0], System.Math.Floor, 1);
                case Functions.Log + "/2": return Number(System.Math.Log(Plain(a[0])) / System.Math.Log(Plain(a[1])));
                case Functions.Nthroot + "/2": return Number(System.Math.Pow(Plain(a[0]), 1 / Plain(a[1])));
                case Functions.Round + "/2":
                    double digits = Plain(a[1]);
                    return Map(a[0], x => double.IsInfinity(x) ? x : System.Math.Round(x, (int)digits, MidpointRounding.AwayFromZero), 1);
                case Functions.Matrix + "/2": return new TNumber(new TMatrix((int)Plain(a[0]), (int)Plain(a[1])));
                case Functions.Transpose + "/1":
                    TMatrix m = (TMatrix)a[0], tr = new TMatrix(m.unit.GetLength(1), m.unit.GetLength(0));
                    for (int i = 0; i < m.unit.GetLength(0); i++)
                        for (int j = 0; j < m.unit.GetLength(1); j++) tr.unit[j, i] = m.unit[i, j];
                    return new TNumber(tr);
                case Functions.Tr + "/1":
                    TMatrix sq = (TMatrix)a[0];
                    TNumber sum = sq.unit[0, 0];
                    for (int i = 1; i < System.Math.Min(sq.unit.GetLength(0), sq.unit.GetLength(1)); i++) sum = sum + sq.unit[i, i];
                    return sum;
                case Functions.El + "/2":
                    TMatrix v = (TMatrix)a[0];
                    int k = (int)Plain(a[1]) - 1;
                    if (k < 0 || k >= v.unit.Length) throw new EvaluationException(Errors.IllegalArgument, "index out of range");
                    return v.unit[k / v.unit.GetLength(1), k % v.unit.GetLength(1)];
                case Functions.Length + "/1": return Number(((TMatrix)a[0]).unit.Length);
            }
            if ((s == Functions.Mat || s == Functions.Sys) && count >= 2)
            {
                int rows = (int)Plain(a[count - 2]), cols = (int)Plain(a[count - 1]);
                if (rows < 1 || cols < 1 || rows * cols != count - 2) throw new EvaluationException(Errors.IllegalArgument, s + ": wrong size");
                TMatrix r = new TMatrix(rows, cols) { IsSystem = s == Functions.Sys };
                for (int i = 0; i < rows * cols; i++) r.unit[i / cols, i % cols] = a[i];
                return new TNumber(r);
            }
            throw new EvaluationException(Errors.UndefinedFunction, "no function " + s + " with " + count + " argument" + (count == 1 ? "" : "s"));
        }

        static TNumber Operand(string s, Store store)
        {
            double d;
            if (s.StartsWith("\"")) return new TNumber(new TDouble(s.Trim('"')));
            if (s == "∞" || s == "-∞") return Number(s == "∞" ? double.PositiveInfinity : double.NegativeInfinity);
            if (double.TryParse(s.Replace(GlobalParams.DecimalSymbol, '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return Number(d);
            if (UnitInfo.BuiltInUnitsLinear.ContainsKey(s)) return new TNumber(new TDouble(UnitInfo.BuiltInUnitsLinear[s].Factor, new MItem("'m")));
            Definition def = store.Find(s, 0);
            if (def == null) throw new EvaluationException(Errors.UndefinedValue, s);
            return Eval(Node.Parse(def.Answer), store);
        }

        static TNumber Define(Node n, Store store)
        {
            Term left = n.Args[0].Term;
            if (left.Type == TermType.Function)
            {
                store.AddDefinition(left.Text, n.Args[1].ToTerms(), n.Args[0].Args.Select(x => x.Term).ToArray());
                return Number(0);
            }
            TNumber value = Eval(n.Args[1], store);
            store.AddDefinition(left.Text, value.obj.ToTerms(), new Term[0]);
            return value;
        }

        static TNumber Number(double d) { return new TNumber(d); }

        static double Plain(TNumber n)
        {
            if (n.obj.Units != Constants.One) throw new EvaluationException(Errors.IllegalArgument, "a number without units is expected");
            return n.obj.ToDouble();
        }

        /// <summary>Applies f to each number; the units are raised to unitPower's inverse (sqrt halves them).</summary>
        static TNumber Map(TNumber n, Func<double, double> f, int unitRoot)
        {
            return Arith.Map(n, x => new TDouble(f(x.D), unitRoot == 1 ? x.Units : Root(x.Units)));
        }

        static MItem Root(MItem units)
        {
            if (units == Constants.One) return units;
            throw new EvaluationException(Errors.IllegalArgument, "sqrt of a value with units");
        }
    }
}

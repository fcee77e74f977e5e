// Stand-in for the TalviMex Studio host (not part of this project): the store of definitions, the
// evaluator, the preprocessing that hands function calls to the evaluation plug-ins, and plug-in loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TalviMex.Manager;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;
using Expression = TalviMex.Math.Numeric.Expression;

namespace TalviMex
{
    /// <summary>Creates every plug-in class found in the DLLs of a folder.</summary>
    public static class PluginManager
    {
        public static readonly List<IPlugin> Plugins = new List<IPlugin>();

        public static void Load(string folder)
        {
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception) { continue; }
                foreach (Type t in types)
                    if (t.IsClass && !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t) && !Plugins.Any(p => p.GetType() == t))
                    {
                        IPlugin plugin = (IPlugin)Activator.CreateInstance(t, true);
                        plugin.Initialize();
                        Plugins.Add(plugin);
                    }
            }
        }

        /// <summary>Offers a call to the evaluation plug-ins that name it with its argument count; null when none handles it.</summary>
        internal static Term[] Evaluate(Node call, ref Math.Store store)
        {
            Term root = call.Term;
            foreach (IPluginLowLevelEvaluation p in Plugins.OfType<IPluginLowLevelEvaluation>())
            {
                if (!p.TermsHandled.Any(i => i.Text == root.Text && i.Arguments.Length == root.ChildCount)) continue;
                Term[] result = null;
                if (p.ExpressionEvaluation(root, call.Args.Select(a => a.ToTerms()).ToArray(), ref store, ref result))
                    return result;
            }
            return null;
        }
    }
}

namespace TalviMex.Math
{
    public class Definition
    {
        public string Name;
        /// <summary>The value (a variable) or the body (a function).</summary>
        public Term[] Answer;
        /// <summary>A function's parameters; none for a variable.</summary>
        public Term[] Variables;
        public bool IsFunction { get { return Variables.Length > 0; } }

        public Definition(string name, Term[] answer, Term[] variables) { Name = name; Answer = answer; Variables = variables; }
    }

    public class Store
    {
        readonly List<Definition> definitions = new List<Definition>();
        public string FileName = "";
        public OptimizationType Optimization;

        public int Count { get { return definitions.Count; } }
        public Definition this[int index] { get { return definitions[index]; } }

        public void AddDefinition(string name, Term[] answer, Term[] variables) { definitions.Add(new Definition(name, answer, variables)); }
        public void AppendDefinition(string name, Term[] answer, Term[] variables) { AddDefinition(name, answer, variables); }

        internal Definition Find(string name, int arity)
        {
            for (int i = definitions.Count - 1; i >= 0; i--)
                if (definitions[i].Name == name && definitions[i].Variables.Length == arity) return definitions[i];
            return null;
        }

        public bool IsDefined(Term term) { return Find(term.Text, 0) != null; }

        /// <summary>Binds a function's parameters for the call only.</summary>
        internal void Bind(Definition[] parameters) { definitions.AddRange(parameters); }
        internal void Unbind(Definition[] parameters) { foreach (Definition d in parameters) definitions.Remove(d); }
    }

    public static class Decision
    {
        /// <summary>Hands each call that a plug-in handles to it, puts each defined variable's value and each eval's value in place.</summary>
        public static Term[] Preprocessing(Term[] terms, ref Store store)
        {
            return Preprocess(Node.Parse(terms), ref store).ToTerms();
        }

        static Node Preprocess(Node n, ref Store store)
        {
            Term t = n.Term;
            if (t.ChildCount == 0 && t.Type != TermType.Function)
            {
                Definition d = store.Find(t.Text, 0);
                if (d == null) return n;
                return Node.Parse(d.Answer.Select(a => a.Type == TermType.Operator && (a.Text == Functions.Mat || a.Text == Functions.Sys) ? new Term(a.Text, TermType.Function, a.ChildCount) : a).ToArray());
            }
            if (t.Text == ":=") return n;
            Term[] result = PluginManager.Evaluate(n, ref store);
            if (result != null) return Node.Parse(result);
            if (t.Text == Functions.Eval && t.ChildCount == 1)
                return Node.Parse(Expression.Calculate(n.Args[0].ToTerms(), store).obj.ToTerms());
            Node[] args = new Node[n.Args.Length];
            for (int i = 0; i < args.Length; i++) args[i] = Preprocess(n.Args[i], ref store);
            return new Node(t, args);
        }

        /// <summary>Preprocessing, then every part that can be computed becomes its value (matrices end in Operator terms);
        /// a part whose operands are all values and that can't be computed is an error.</summary>
        public static Term[] SymbolicCalculation(Term[] terms, ref Store store)
        {
            bool isValue;
            return Fold(Node.Parse(Preprocessing(terms, ref store)), store, out isValue).ToTerms();
        }

        static Node Fold(Node n, Store store, out bool isValue)
        {
            isValue = true;
            try { return Node.Parse(Expression.Calculate(n.ToTerms(), store).obj.ToTerms(TermType.Operator)); }
            catch (EvaluationException)
            {
                Node[] args = new Node[n.Args.Length];
                bool all = args.Length > 0;
                for (int i = 0; i < args.Length; i++)
                {
                    bool argIsValue;
                    args[i] = Fold(n.Args[i], store, out argIsValue);
                    all &= argIsValue;
                }
                if (all) throw;
                isValue = false;
                return new Node(n.Term, args);
            }
        }

        /// <summary>The value of the terms, or an EvaluationException.</summary>
        public static TNumber NumericCalculation(Term[] terms, ref Store store)
        {
            return Expression.Calculate(Preprocessing(terms, ref store), store);
        }
    }
}

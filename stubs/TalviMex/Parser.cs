// Stand-in for the TalviMex Studio host (not part of this project): infix text to postfix terms and back,
// and the operand split of a postfix term.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TalviMex.Manager
{
    /// <summary>A postfix term with its operands, as a tree.</summary>
    internal class Node
    {
        public Term Term;
        public Node[] Args;
        public Node(Term term, params Node[] args) { Term = term; Args = args; }

        public static Node Parse(Term[] terms)
        {
            Stack<Node> stack = new Stack<Node>();
            foreach (Term t in terms)
            {
                if (stack.Count < t.ChildCount)
                    throw new EvaluationException(Errors.Common, "incomplete expression");
                Node[] args = new Node[t.ChildCount];
                for (int i = t.ChildCount - 1; i >= 0; i--) args[i] = stack.Pop();
                stack.Push(new Node(t, args));
            }
            if (stack.Count != 1)
                throw new EvaluationException(Errors.Common, "incomplete expression");
            return stack.Pop();
        }

        public Term[] ToTerms()
        {
            List<Term> list = new List<Term>();
            AddTo(list);
            return list.ToArray();
        }

        void AddTo(List<Term> list)
        {
            foreach (Node a in Args) a.AddTo(list);
            list.Add(Term);
        }
    }

    public static class Expression
    {
        /// <summary>The operands of the term at index.</summary>
        public static Term[][] Split(Term[] terms, int index)
        {
            int pos = 0;
            return Split(terms, index, ref pos);
        }

        /// <summary>The operands of the term at index; pos receives how far back from the last operand term the first one lies.</summary>
        public static Term[][] Split(Term[] terms, int index, ref int pos)
        {
            Term[][] parts = new Term[terms[index].ChildCount][];
            int end = index;
            for (int k = parts.Length - 1; k >= 0; k--)
            {
                int start = end - 1, need = 1;
                while ((need += terms[start].ChildCount - 1) > 0) start--;
                parts[k] = terms.Skip(start).Take(end - start).ToArray();
                end = start;
            }
            pos = index - 1 - end;
            return parts;
        }
    }

    public static class Converter
    {
        static readonly string[][] Levels = { new[] { ":=" }, new[] { "≡" }, new[] { "+", "-" }, new[] { "*", "/" } };

        public static Term[] ToTerms(string text)
        {
            Parser p = new Parser(text);
            Node n = p.Parse(0);
            if (p.Peek() != null)
                throw new EvaluationException(Errors.Common, "unexpected '" + p.Peek() + "'");
            return n.ToTerms();
        }

        /// <summary>Parses text written with the standard decimal symbol and argument separator.</summary>
        public static Term[] ToTermsStandard(string text) { return ToTerms(text); }

        /// <summary>The text with the decimal symbol and the argument separator replaced by the standard ones.</summary>
        public static string CorrectExpressionString(string text, char decimalSymbol, char decimalStandard, char separator, char separatorStandard)
        {
            return text.Replace(separator, separatorStandard).Replace(decimalSymbol, decimalStandard);
        }

        public static string ToString(Term[] terms)
        {
            return Write(Node.Parse(terms));
        }

        static int Level(Node n)
        {
            if (n.Term.ChildCount == 0)
                return n.Term.Text.StartsWith("-") && n.Term.Text.Length > 1 ? 4 : 9;
            if (n.Term.Type == TermType.Function) return 9;
            if (n.Term.ChildCount == 1) return 4;
            for (int i = 0; i < Levels.Length; i++)
                if (Levels[i].Contains(n.Term.Text)) return i;
            return n.Term.Text == "^" ? 5 : 9;
        }

        static string Write(Node n, int min)
        {
            string s = Write(n);
            return Level(n) < min ? "(" + s + ")" : s;
        }

        static string Write(Node n)
        {
            Term t = n.Term;
            if (t.ChildCount == 0 && t.Type != TermType.Function) return t.Text;
            int level = Level(n);
            if (level == 9 || t.ChildCount > 2)
                return t.Text + "(" + string.Join(", ", n.Args.Select(a => Write(a))) + ")";
            if (t.ChildCount == 1) return "-" + Write(n.Args[0], 5);
            bool right = t.Text == "^" || t.Text == ":=";
            return Write(n.Args[0], right ? level + 1 : level) + (level == 3 || level == 5 ? t.Text : " " + t.Text + " ") + Write(n.Args[1], right ? level : level + 1);
        }

        class Parser
        {
            readonly List<string> tokens = new List<string>();
            int at;

            public Parser(string text)
            {
                int i = 0;
                while (i < text.Length)
                {
                    char c = text[i];
                    int j = i + 1;
                    if (char.IsWhiteSpace(c)) { i++; continue; }
                    if (c == '"')
                    {
                        j = text.IndexOf('"', i + 1) + 1;
                        if (j == 0) throw new EvaluationException(Errors.Common, "unclosed string");
                    }
                    else if (char.IsDigit(c) || c == '.' && j < text.Length && char.IsDigit(text[j]))
                    {
                        while (j < text.Length && (char.IsDigit(text[j]) || text[j] == '.')) j++;
                        if (j + 1 < text.Length && (text[j] == 'e' || text[j] == 'E') && (char.IsDigit(text[j + 1]) || "+-".IndexOf(text[j + 1]) >= 0))
                            for (j += 2; j < text.Length && char.IsDigit(text[j]); j++) { }
                    }
                    else if (char.IsLetter(c) || c == '_' || c == '\'')
                        while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_' || text[j] == '.')) j++;
                    else if (c == ':' && j < text.Length && text[j] == '=') j++;
                    tokens.Add(text.Substring(i, j - i));
                    i = j;
                }
            }

            public string Peek() { return at < tokens.Count ? tokens[at] : null; }

            string Next()
            {
                if (at >= tokens.Count) throw new EvaluationException(Errors.Common, "unexpected end of expression");
                return tokens[at++];
            }

            void Expect(string s)
            {
                if (Next() != s) throw new EvaluationException(Errors.Common, "'" + s + "' expected");
            }

            public Node Parse(int level)
            {
                if (level == 4)
                {
                    if (Peek() != "-") return Power();
                    Next();
                    if (Peek() == "∞") { Next(); return Operand("-∞"); }
                    return new Node(new Term("-", TermType.Operator, 1), Parse(4));
                }
                Node left = Parse(level + 1);
                while (Peek() != null && Levels[level].Contains(Peek()))
                {
                    string op = Next();
                    Node right = Parse(level == 0 ? 0 : level + 1);
                    left = new Node(new Term(op, TermType.Operator, 2), left, right);
                    if (level == 0) break;
                }
                return left;
            }

            Node Power()
            {
                Node b = Primary();
                if (Peek() != "^") return b;
                Next();
                return new Node(new Term("^", TermType.Operator, 2), b, Parse(4));
            }

            static Node Operand(string text) { return new Node(new Term(text, TermType.Number, 0)); }

            Node Primary()
            {
                string s = Next();
                if (s == "(")
                {
                    Node n = Parse(0);
                    Expect(")");
                    return n;
                }
                if (s == "∞" || s[0] == '"' || char.IsDigit(s[0]) || s[0] == '.' || s[0] == '\'') return Operand(s);
                if (!char.IsLetter(s[0]) && s[0] != '_')
                    throw new EvaluationException(Errors.Common, "unexpected '" + s + "'");
                if (Peek() != "(") return Operand(s);
                Next();
                List<Node> args = new List<Node>();
                if (Peek() == ")") Next();
                else
                    do { args.Add(Parse(0)); } while (Next() == "," || Fail());
                return new Node(new Term(s, TermType.Function, args.Count), args.ToArray());
            }

            bool Fail()
            {
                if (tokens[at - 1] != ")") throw new EvaluationException(Errors.Common, "')' expected");
                return false;
            }
        }
    }
}

// Stand-in for the TalviMex Studio host (not part of this project): the worksheet, read from its XML file
// and evaluated top to bottom with one Store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    /// <summary>A math region: a definition (name := expr, f(a, b) := expr), an evaluation (expr =) or an expression.</summary>
    public class MathRegion
    {
        public string Text;
        public string Result;
        public string Error;

        public MathRegion(string text) { Text = text.Trim(); }

        public void Evaluate(Store store)
        {
            Result = Error = null;
            try
            {
                bool evaluation = Text.EndsWith("=") && !Text.EndsWith(":=");
                Term[] terms = Converter.ToTerms(evaluation ? Text.Substring(0, Text.Length - 1) : Text);
                Term root = terms[terms.Length - 1];
                if (root.Text == ":=" && root.ChildCount == 2)
                {
                    int pos = 0;
                    Term[][] parts = Manager.Expression.Split(terms, terms.Length - 1, ref pos);
                    Term left = parts[0][parts[0].Length - 1];
                    if (left.Type == TermType.Function)
                        store.AddDefinition(left.Text, parts[1], parts[0].Take(parts[0].Length - 1).ToArray());
                    else
                        store.AddDefinition(left.Text, Decision.SymbolicCalculation(parts[1], ref store), new Term[0]);
                    return;
                }
                Term[] value = Decision.SymbolicCalculation(terms, ref store);
                if (evaluation) Result = Converter.ToString(value);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
        }

        /// <summary>What the worksheet shows: the evaluation with its value, or the error.</summary>
        public override string ToString()
        {
            if (Error != null) return Text + "  Error: " + Error;
            return Result == null ? Text : Text + " " + Result;
        }
    }

    public class Worksheet
    {
        public readonly List<object> Regions = new List<object>();
        public string FileName = "";
        public bool IsInEvalution;

        public static Worksheet Load(string path)
        {
            Worksheet sheet = new Worksheet { FileName = Path.GetFullPath(path) };
            using (XmlTextReader reader = new XmlTextReader(path))
            {
                reader.MoveToContent();
                reader.Read();
                while (reader.MoveToContent() == XmlNodeType.Element)
                    if (reader.Name == "math")
                        sheet.Regions.Add(new MathRegion(reader.ReadElementContentAsString()));
                    else reader.Skip();
            }
            return sheet;
        }

        public void Evaluate()
        {
            Store store = new Store { FileName = FileName };
            IsInEvalution = true;
            try
            {
                foreach (MathRegion math in Regions.OfType<MathRegion>()) math.Evaluate(store);
            }
            finally { IsInEvalution = false; }
        }
    }
}

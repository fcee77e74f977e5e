/*
 * Defines the perc function for TalviMex. GetTermInfos registers it, IsSupport accepts a call with
 * exactly one child, and ExpressionEvaluation rewrites that call into terms that divide the
 * argument by 100.
 */
using System.Collections.Generic;
using TalviMex.Manager;
using TalviMex.Math;

namespace FunctionsExtension.Primitives
{
    public class perc
    {
        public static string TalviMexFunctionName = "perc";
        public static string TalviMexDescription = "Percentage.";


        // This function will give basic information to TalviMex. DO NOT CHANGE NAME!
        public static TermInfo GetTermInfos()
        {
            return new TermInfo(TalviMexFunctionName, TermType.Function, TalviMexDescription, FunctionSections.Unknown, true,
                    new ArgumentInfo(ArgumentSections.Multiple));
        }

        public static bool IsSupport(Term root)
        {
            // Both the child count and the exact name must match; any other count or text returns
            // false.
            if (root.ChildCount == 1 && root.Text == TalviMexFunctionName)
            {
                return true;
            }
            return false;
        }

        // DO NOT CHANGE NAME!
        public static bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            List<Term> resultTerms = new List<Term>();
            // Only the first argument's terms are used. The number 100 and then the "/" operator
            // (with 2 as its count) are appended after them, so perc(25) becomes 25, 100, / and
            // evaluates to 0.25.
            resultTerms.AddRange(args[0]);
            resultTerms.Add(new Term("100", TermType.Number, 0));
            resultTerms.Add(new Term("/", TermType.Operator, 2));
            result = resultTerms.ToArray();
            return true;
        }
    }
}

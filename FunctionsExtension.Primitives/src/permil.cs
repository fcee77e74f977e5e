/*
 * Defines the permil function for TalviMex in the same way as perc, but with 1000 as the divisor.
 * IsSupport accepts only a one-child call named permil, and ExpressionEvaluation turns its
 * argument into a division by 1000.
 */
using System.Collections.Generic;
using TalviMex.Manager;
using TalviMex.Math;

namespace FunctionsExtension.Primitives
{
    public class permil
    {
        public static string TalviMexFunctionName = "permil";
        public static string TalviMexDescription = "Permil, parts per thousand.";


        // This function will give basic information to TalviMex. DO NOT CHANGE NAME!
        public static TermInfo GetTermInfos()
        {
            return new TermInfo(TalviMexFunctionName, TermType.Function, TalviMexDescription, FunctionSections.Unknown, true,
                    new ArgumentInfo(ArgumentSections.Multiple));
        }

        public static bool IsSupport(Term root)
        {
            // A call with zero or several children, or with any other name, is rejected here.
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
            // The argument's terms come first, followed by 1000 and then the "/" operator with its
            // count of 2. For example, permil(25) becomes 25, 1000, / and yields 0.025. Any
            // arguments after the first are ignored.
            resultTerms.AddRange(args[0]);
            resultTerms.Add(new Term("1000", TermType.Number, 0));
            resultTerms.Add(new Term("/", TermType.Operator, 2));
            result = resultTerms.ToArray();
            return true;
        }
    }
}

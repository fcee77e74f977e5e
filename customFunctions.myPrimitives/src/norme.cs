/*
 * Implements the norme primitive. It accepts a call with exactly one argument and evaluates that
 * argument symbolically. It then builds a postfix term sequence for the argument's norm and
 * preprocesses that sequence into the result.
 */
using System;
using System.Collections.Generic;
using TalviMex.Math;
using TalviMex.Manager;

namespace customFunctions.myPrimitives
{
    public class norme
    {
        public static String TalviMexPrimitiveName = "norme";

        public static TermInfo GetTermInfos()
        {

            return new TermInfo(TalviMexPrimitiveName,
                                TermType.Function,
                                "Returns the Euclidean norm of the matrix.",
                                FunctionSections.Arithmetic,
                                true, new ArgumentInfo(ArgumentSections.Matrix));
        }

        public static bool IsSupport(Term root)
        {

            // Matches only this name with exactly one child, so any other argument count is not
            // supported.
            if (root.Text == TalviMexPrimitiveName && root.ChildCount == 1) return true;
            else return false;
        }

        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            List<Term> pts = new List<Term>();

            Term[] factor = Decision.SymbolicCalculation(args[0], ref context);

            // Fewer than two elements uses sqrt(x^2), which gives |x|; for example, -3 gives 3.
            if (SharedFunctions.getNumOfElements(factor, context) < 2) {
				pts.AddRange(factor);
				pts.Add(new Term("2", TermType.Value, 0));
				pts.Add(new Term("^", TermType.Operator, 2));

				pts.Add(new Term(Functions.Sqrt, TermType.Function, 1));
			} else {
				// Postfix A, transpose, A, multiply, trace, sqrt computes sqrt(tr(AᵀA)), the root
				// of the summed squared entries; for [[1,2],[3,4]] that is sqrt(30).
				pts.AddRange(factor);
				pts.Add(new Term(Functions.Transpose, TermType.Function, 1));
				pts.AddRange(factor);
				pts.Add(new Term("*", TermType.Operator, 2));
				pts.Add(new Term(Functions.Tr, TermType.Function, 1));
				pts.Add(new Term(Functions.Sqrt, TermType.Function, 1));
			}

			result = Decision.Preprocessing(pts.ToArray(), ref context);
            return true;
        }
    }
}

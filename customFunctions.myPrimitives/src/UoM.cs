using System.Collections.Generic;
using TalviMex.Math;
using TalviMex.Manager;

namespace customFunctions.myPrimitives
{
    /// <summary>
    /// Units of measurement of a value
    /// </summary>
    public class UoM
    {
        /// <summary>The units of the value as terms (1 for a plain number).</summary>
        public static Term[] getUnits(Term[] val, Store context)
        {
            return TalviMex.Math.Numeric.Expression.Calculate(val, context).obj.Units.ToTerms();
        }
    }
}

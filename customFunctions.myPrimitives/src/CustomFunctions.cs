using System;
using System.Linq;
using System.Collections.Generic;
using TalviMex.Math;
using TalviMex.Manager;


namespace customFunctions.myPrimitives
{
        /// <summary>
        /// Ones - Creates a vector or a rectangular matrix of ones
        /// </summary>
        public class Ones
        {
            public static string TalviMexPrimitiveName = "Ones";

            /// <summary>
            /// Ones - usage as a vector with one parameter
            /// </summary>
            public static TermInfo GetTermInfos_1()
            {
                return new TermInfo(
                    TalviMexPrimitiveName, //TalviMex function name
                    TermType.Function, //Type of the function, generic or a primitive
                    "Returns a vector containing \"1:number\" values equal to 1.", //just a little help for the user
                    FunctionSections.Primitives,
                    true, //true to have a preview of the result in the TalviMex Studio Worksheet Area
                    new ArgumentInfo(ArgumentSections.Number));
            }

            /// <summary>
            /// Ones - usage as a matrix with two parameters
            /// </summary>
            public static TermInfo GetTermInfos_2()
            {
                return new TermInfo(
                    TalviMexPrimitiveName, //TalviMex function name
                    TermType.Function, //Type of the function, generic or a primitive
                    "Returns a \"1:number\" x \"2:number\" rectangular matrix containing all values equal to 1.", //just a little help for the user
                    FunctionSections.Primitives,
                    true, //true to have a preview of the result in the TalviMex Studio Worksheet Area
                    new ArgumentInfo(ArgumentSections.Number),
                    new ArgumentInfo(ArgumentSections.Number));
            }

            /// <summary>
            /// Check if the function is supported by this primitive
            /// </summary>
            /// <param name="root">Term</param>
            /// <returns>true if the function is supported</returns>
            public static bool IsSupport(Term root)
            {
                if (root.Text == TalviMexPrimitiveName)
                {
                    if(root.ChildCount == 1 || root.ChildCount == 2){
						return true;
					}
                }
                return false;
            }

            /// <summary>
            /// Evaluation function; it will be triggered when the "evaluate" command will be used<br />
            /// It acts as a wrapper for the primitive embedded codes
            /// </summary>
            /// <param name="root">Term[] Root term (function)</param>
            /// <param name="args">TalviMex.Manager.Term[][] Multidimensional arguments</param>
            /// <param name="context">TalviMex.Math.Store</param>
            /// <param name="result">TalviMex.Manager.Term[] Resulting symbolic form</param>
            /// <returns>TalviMex.Manager.Term[] returns the symbolic result of the Primitives embedded code</returns>
            public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
            {
                // Each argument is preprocessed before use, so a variable or expression passed as
                // a size reaches doOnes as its evaluated value.
                Term[] size_rows = Decision.Preprocessing(args[0], ref context);
                Term[] size_cols;
                // With one argument the column count defaults to 1, so Ones(n) gives an n x 1
                // column vector rather than a row.
                if(root.ChildCount == 2){
                    size_cols = Decision.Preprocessing(args[1], ref context);
                }else{
					size_cols = Converter.ToTerms("1");
				}
                // Reports success unconditionally; any failure surfaces as an exception from
                // preprocessing, not as a false return.
                result = doOnes(size_rows, size_cols, context);
                return true;
            }

            /// <summary>
            /// Embedded function<br />
            /// This function call the generic ones primitive with the <var>size_rows</var> value
            /// </summary>
            /// <param name="size_rows">TalviMex.Manager.Term</param>
            /// <param name="context">TalviMex.Math.Store</param>
            /// <returns>TalviMex.Manager.Term[] returns a Term of ones with size=the number of elements</returns>
            public static Term[] doOnes(Term[] size_rows, Term[] size_cols, Store context)
            {
                // The expression is built in postfix order: 1, rows, cols, matrix(2), +, eval(1).
                // It reads as eval(1 + matrix(rows, cols)).
                List<Term> exp = new List<Term>();
                // This 1 is added to the zero matrix that matrix(rows, cols) produces (the same
                // call Zeros returns on its own), turning every element into 1.
                exp.Add(new Term("1", TermType.Number, 0));
                exp.AddRange(size_rows);
                exp.AddRange(size_cols);
                exp.Add(new Term(Functions.Matrix,  TermType.Function, 2));
                exp.Add(new Term("+", TermType.Operator, 2));
                // The outer eval forces a numeric result, so the preview shows the filled matrix
                // rather than the symbolic sum.
                exp.Add(new Term(Functions.Eval, TermType.Function, 1));
                return Decision.Preprocessing(exp.ToArray(), ref context);
            }
        }//end Ones class

        /// <summary>
        /// TalviMex sys2mat primitive to convert systems to matrices on the fly
        /// </summary>
        public class sys2mat
        {
            /// <summary>
            /// PrimitiveName<br/>
            /// I used camelCase otherwise I'll get always the same name as the TalviMex native function
            /// </summary>
			public static string TalviMexPrimitiveName = "sys2mat";

            /// <summary>
            /// sys2mat tooltip and description
            /// </summary>
            public static TermInfo GetTermInfos()
            {
                return new TermInfo(
                    TalviMexPrimitiveName, //TalviMex function name
                    TermType.Function, //Type of the function, generic or a primitive
                    "Converts systems to matrices.", //just a little help for the user
                    FunctionSections.Primitives,
                    true, //true to have a preview of the result in the TalviMex Studio Worksheet Area
                    new ArgumentInfo(ArgumentSections.LocalVariable));
            }

            /// <summary>
            /// Check if the function is supported by this primitive
            /// </summary>
            /// <param name="root">Term</param>
            /// <returns>true if the function is supported</returns>
            public static bool IsSupport(Term root)
            {
                // Only the one-argument form is registered; any other argument count is left to
                // other handlers.
                if (root.Text == TalviMexPrimitiveName && root.ChildCount == 1)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Evaluation function; it will be triggered when the "evaluate" command will be used<br />
            /// It acts as a wrapper for the primitive embedded codes
            /// </summary>
            /// <param name="root">Term[] Root term (function)</param>
            /// <param name="args">TalviMex.Manager.Term[][] Multidimensional arguments</param>
            /// <param name="context">TalviMex.Math.Store</param>
            /// <param name="result">TalviMex.Manager.Term[] Resulting symbolic form</param>
            /// <returns>TalviMex.Manager.Term[] returns the symbolic result of the Primitives embedded code</returns>
            public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
            {
				Term[] transform = Decision.Preprocessing(args[0], ref context);
                result = convertSys2mat(transform, context);
                return true;
            }

            /// <summary>
            /// Try to convert every element and sub element in a matrix
            /// </summary>
			public static Term[] convertSys2mat(Term[] variable, Store context)
            {
                List<Term> exp;
                try
                {
                    exp = new List<Term>();
                    // The first attempt evaluates the argument as a whole and renames every sys(
                    // to mat( in its text form. This covers any input that evaluates cleanly.
                    exp.AddRange(variable);
                    exp.Add(new Term(Functions.Eval, TermType.Function, 1));
                    // The swap works on the printed text, so it also converts sys blocks nested
                    // inside the result, at any depth.
                    return Converter.ToTerms( Converter.ToString(Decision.Preprocessing(exp.ToArray(), ref context)).Replace("sys(", "mat(") );
                }
                catch
                {
                    // When evaluation throws, the postfix terms are rebuilt by hand, walking from
                    // the last term backwards and inserting at the front so the original order is
                    // kept.
                    List<Term> tmp = new List<Term>();
                    for(int i = variable.Length-1; i > -1; ){
                        // This case is a one-argument function whose operand is a sys block. The
                        // function is pushed inside the block and applied to each element
                        // separately.
                        if(variable[i].Type == TermType.Function && variable[i].ChildCount == 1 && variable[i-1].Text == Functions.Sys){
                            // The new mat keeps the sys child count: its elements plus the two
                            // size terms.
                            tmp.Insert(0, new Term(Functions.Mat, TermType.Function, variable[i-1].ChildCount));
                            tmp.Insert(0, new Term("1", TermType.Number, 0));
                            // Rows are ChildCount - 2, because sys and mat also carry their row
                            // and column counts. With ChildCount 1 the result is a column.
                            // Example: a sys of 3 elements has ChildCount 5 and becomes a 3 x 1
                            // mat.
                            tmp.Insert(0, new Term( (variable[i-1].ChildCount-2).ToString() , TermType.Number, 0));
                            
                            int value_pos = 0;
                            // Expression.Split returns the operand sub-expressions of the sys term
                            // at i-1. value_pos receives how far back that block reaches and is
                            // used below to jump past it.
                            Term[][] parts = Expression.Split(variable, i-1, ref value_pos);
                            // Elements are indexed 0 to ChildCount-3 and visited from last to
                            // first, because each is inserted at the front. Each element is
                            // followed by the function term, giving f(element) in postfix, and is
                            // itself converted recursively so nested sys blocks also become mat.
                            for(int j = variable[i-1].ChildCount-3; j > -1; j--){
                                tmp.Insert(0, variable[i]);
                                tmp.InsertRange(0, convertSys2mat(parts[j], context));
                            }
                            // Moves the cursor past the function, the sys term and the block
                            // reported by Split, so those terms are not copied a second time.
                            i -= 3+value_pos;
                        }else if(variable[i].Type == TermType.Function && variable[i].Text == Functions.Sys){
                            tmp.Insert(0, new Term(Functions.Mat, TermType.Function, variable[i].ChildCount));
                            i--;
                        }else{
                            tmp.Insert(0, variable[i]);
                            i--;
                        }
                    }
                    // The rebuilt expression is preprocessed once at the end, so nested calls each
                    // return an already processed block.
                    return Decision.Preprocessing(tmp.ToArray(), ref context);
                }
            }
        }//end sys2mat class

        /// <summary>
        /// Zeros - Creates a vector or a rectangular matrix of zeros
        /// </summary>
        public class Zeros
        {
            public static string TalviMexPrimitiveName = "Zeros";

            /// <summary>
            /// Zeros - usage as a vector with one parameter
            /// </summary>
            public static TermInfo GetTermInfos_1()
            {
                return new TermInfo(
                    TalviMexPrimitiveName, //TalviMex function name
                    TermType.Function, //Type of the function, generic or a primitive
                    "Returns a vector containing \"1:number\" values equal to 0.", //just a little help for the user
                    FunctionSections.Primitives,
                    true, //true to have a preview of the result in the TalviMex Studio Worksheet Area
                    new ArgumentInfo(ArgumentSections.Number));
            }

            /// <summary>
            /// Zeros - usage as a matrix with two parameters
            /// </summary>
            public static TermInfo GetTermInfos_2()
            {
                return new TermInfo(
                    TalviMexPrimitiveName, //TalviMex function name
                    TermType.Function, //Type of the function, generic or a primitive
                    "Returns a \"1:number\" x \"2:number\" rectangular matrix containing all values equal to 0.", //just a little help for the user
                    FunctionSections.Primitives,
                    true, //true to have a preview of the result in the TalviMex Studio Worksheet Area
                    new ArgumentInfo(ArgumentSections.Number),
                    new ArgumentInfo(ArgumentSections.Number));
            }


            /// <summary>
            /// Check if the function is supported by this primitive
            /// </summary>
            /// <param name="root">Term</param>
            /// <returns>true if the function is supported</returns>
            public static bool IsSupport(Term root)
            {
                if (root.Text == TalviMexPrimitiveName)
                {
                    if(root.ChildCount == 1 || root.ChildCount == 2){
						return true;
					}

                }
                return false;
            }

            /// <summary>
            /// Evaluation function; it will be triggered when the "evaluate" command will be used<br />
            /// It acts as a wrapper for the primitive embedded codes
            /// </summary>
            /// <param name="root">Term[] Root term (function)</param>
            /// <param name="args">TalviMex.Manager.Term[][] Multidimensional arguments</param>
            /// <param name="context">TalviMex.Math.Store</param>
            /// <param name="result">TalviMex.Manager.Term[] Resulting symbolic form</param>
            /// <returns>TalviMex.Manager.Term[] returns the symbolic result of the Primitives embedded code</returns>
            public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
            {
                Term[] size_rows = Decision.Preprocessing(args[0], ref context);
                Term[] size_cols;
                if(root.ChildCount == 2){
                    size_cols = Decision.Preprocessing(args[1], ref context);
                }else{
					// As in Ones, one argument means a single column, so Zeros(n) is an n x 1
					// vector.
					size_cols = Converter.ToTerms("1");
				}
                result = doZeros(size_rows, size_cols, context);
                return true;
            }

            /// <summary>
            /// Embedded function<br />
            /// This function call the generic zeros primitive with the <var>size_rows</var> value
            /// </summary>
            /// <param name="size_rows">TalviMex.Manager.Term</param>
            /// <param name="context">TalviMex.Math.Store</param>
            /// <returns>TalviMex.Manager.Term[] returns a Term of zeroes with size=the number of elements</returns>
            public static Term[] doZeros(Term[] size_rows, Term[] size_cols, Store context)
            {
                // Postfix for eval(matrix(rows, cols)). The zero-filled result comes straight from
                // matrix, so, unlike Ones, no addition is needed.
                List<Term> exp = new List<Term>();
                exp.AddRange(size_rows);
                exp.AddRange(size_cols);
                exp.Add(new Term(Functions.Matrix,  TermType.Function, 2));
                exp.Add(new Term(Functions.Eval, TermType.Function, 1));
                return Decision.Preprocessing(exp.ToArray(), ref context);
            }

            //end Zeros class
        }
        
        /// <summary>
        /// eOoM - Estimated Order of Magnitude Primitive<br />
        /// Returns the higher power of ten dimension of a variable value
        /// </summary>
        public class estimateOoM {
            public static string TalviMexFunctionName = "eOoM";

            public static TermInfo GetTermInfos() {
                return new TermInfo(
                    TalviMexFunctionName,
                    TermType.Function,
                    "Returns the variable estimated Order of Magnitude; values with units are refered to the related TalviMex base Unit of Measurement.",
                    FunctionSections.Unknown,
                    true,
                    new ArgumentInfo(ArgumentSections.Variable)
                );
            }

            public static bool IsSupport(Term root) {
                if (root.Text == TalviMexFunctionName && root.ChildCount == 1) {
                    return true;
                }
                return false;
            }

            public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result) {
                Term[] transform = Decision.Preprocessing(args[0], ref context);
                result = eOoM(transform, context);
                return true;
            }

            /// <summary>
            /// Postfix for if(val ≡ 0, -∞, round(log(abs(val)/units, 10), 0)). A zero input gives
            /// -∞ instead of failing in the logarithm.
            /// </summary>
            public static Term[] eOoM(Term[] val, Store context) {
                List<Term> exp = new List<Term>();
                exp.AddRange(val);
                exp.Add(new Term("0", TermType.Number, 0));
                exp.Add(new Term("≡", TermType.Operator, 2));
                exp.Add(new Term("-∞", TermType.Number, 0));
                // The value is pushed twice: once for the zero test and once for the magnitude.
                exp.AddRange(val);
                exp.Add(new Term(Functions.Abs, TermType.Function, 1));
                // Dividing by the value's own units leaves a plain number measured in TalviMex base
                // units, so the logarithm gets no units. The magnitude therefore depends on the
                // base unit, not on the unit shown.
                exp.AddRange(UoM.getUnits(val, context));
                exp.Add(new Term("/", TermType.Operator, 2));
                exp.Add(new Term("10", TermType.Number, 0));
                exp.Add(new Term(Functions.Log, TermType.Function, 2));
                exp.Add(new Term("0", TermType.Number, 0));
                // Rounding to 0 decimals gives the nearest power: 12345 gives log 4.09, which
                // rounds to 4; 700 gives 2.85, which rounds to 3; 0.004 gives -2.40, which rounds
                // to -2.
                exp.Add(new Term(Functions.Round, TermType.Function, 2));
                exp.Add(new Term(Functions.If, TermType.Function, 3));
                return Decision.Preprocessing(exp.ToArray(), ref context);
            }
        }

        public class estimateOoM10 {
            /// <summary>
            /// The name is joined with the current decimal symbol, the same substitution
            /// setPrimitiveName does, so it matches the name as typed under the active setting.
            /// </summary>
            public static string TalviMexFunctionName = "eOoM"+GlobalParams.DecimalSymbol+"10";

            public static TermInfo GetTermInfos() {
                return new TermInfo(
                    TalviMexFunctionName,
                    TermType.Function,
                    "Returns the variable power of ten estimated Order of Magnitude; values with units are refered to the related TalviMex base Unit of Measurement.",
                    FunctionSections.Unknown,
                    true,
                    new ArgumentInfo(ArgumentSections.Variable)
                );
            }

            public static bool IsSupport(Term root) {
                if (root.Text == TalviMexFunctionName && root.ChildCount == 1) {
                    return true;
                }
                return false;
            }

            public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result) {
                List<Term> exp = new List<Term>();
                Term[] transform = Decision.Preprocessing(args[0], ref context);

                // Builds 10 ^ eOoM(val) in postfix. The result is returned as terms without being
                // preprocessed here, and a zero input gives 10 ^ -∞.
                exp.Add(new Term("10", TermType.Number, 0));
                exp.AddRange(estimateOoM.eOoM(transform, context));
                exp.Add(new Term("^", TermType.Operator, 2));
                result = exp.ToArray();
                return true;
            }
        }

        public class getOoM {
            public static string TalviMexFunctionName = "OoM";

            public static TermInfo GetTermInfos() {
                return new TermInfo(
                    TalviMexFunctionName,
                    TermType.Function,
                    "Returns the variable Order of Magnitude; values with units are refered to the related TalviMex base Unit of Measurement.",
                    FunctionSections.Unknown,
                    true,
                    new ArgumentInfo(ArgumentSections.Variable)
                );
            }

            public static bool IsSupport(Term root) {
                if (root.Text == TalviMexFunctionName && root.ChildCount == 1) {
                    return true;
                }
                return false;
            }

            public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result) {
                Term[] transform = Decision.Preprocessing(args[0], ref context);
                result = OoM(transform, context);
                return true;
            }

            /// <summary>
            /// Same shape as eOoM, except the logarithm is evaluated and then floored rather than
            /// rounded.
            /// </summary>
            public static Term[] OoM(Term[] val, Store context) {
                List<Term> exp = new List<Term>();
                exp.AddRange(val);
                exp.Add(new Term("0", TermType.Number, 0));
                exp.Add(new Term("≡", TermType.Operator, 2));
                exp.Add(new Term("-∞", TermType.Number, 0));
                exp.AddRange(val);
                exp.Add(new Term(Functions.Abs, TermType.Function, 1));
                exp.AddRange(UoM.getUnits(val, context));
                exp.Add(new Term("/", TermType.Operator, 2));

                exp.Add(new Term("10", TermType.Number, 0));
                exp.Add(new Term(Functions.Log, TermType.Function, 2));
                exp.Add(new Term(Functions.Eval, TermType.Function, 1));
                // Floor rounds down, so it differs from eOoM: 700 gives log 2.85, which becomes 2
                // here but 3 in eOoM. For values below 1 it also rounds down: 0.004 gives -2.40,
                // which becomes -3.
                exp.Add(new Term(Functions.Floor, TermType.Function, 1));
                exp.Add(new Term(Functions.If, TermType.Function, 3));

                return Decision.Preprocessing(exp.ToArray(), ref context);
            }
        }

        public class getOoM10 {
            public static string TalviMexFunctionName = "OoM"+GlobalParams.DecimalSymbol+"10";

            public static TermInfo GetTermInfos() {
                return new TermInfo(
                    TalviMexFunctionName,
                    TermType.Function,
                    "Returns the variable power of ten Order of Magnitude; values with units are refered to the related TalviMex base Unit of Measurement.",
                    FunctionSections.Unknown,
                    true,
                    new ArgumentInfo(ArgumentSections.Variable)
                );
            }

            public static bool IsSupport(Term root) {
                if (root.Text == TalviMexFunctionName && root.ChildCount == 1) {
                    return true;
                }
                return false;
            }

            public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result) {
                List<Term> exp = new List<Term>();
                Term[] transform = Decision.Preprocessing(args[0], ref context);

                // Builds 10 ^ OoM(val) in postfix and, like estimateOoM10, leaves it to the caller
                // to evaluate.
                exp.Add(new Term("10", TermType.Number, 0));
                exp.AddRange(getOoM.OoM(transform, context));
                exp.Add(new Term("^", TermType.Operator, 2));
                result = exp.ToArray();
                return true;
            }
        }

    /// <summary>
    /// Shared functions
    /// </summary>
    public class SharedFunctions {
        /// <summary>
        /// Convert an hardcoded point in the TalviMex decimal symbol
        /// </summary>
        public static string setPrimitiveName(string name) {
            // Replaces every '.', not just the first, with the active decimal symbol.
            name = name.Replace('.', GlobalParams.DecimalSymbol);
            return name;
        }

        public static int getNumOfElements(Term[] variable, Store context)
        {
            // Evaluated symbolically first so that a variable name resolves to its mat, sys, stack
            // or augment form.
            variable = Decision.SymbolicCalculation(variable, ref context);

            // A trailing unary minus would hide the container term. Applying a second minus
            // cancels it, so the matrix term ends up last again.
            if(variable[variable.Length-1].Text == "-" && variable[variable.Length-1].ChildCount == 1){
                List<Term> ex = new List<Term>();
                ex.AddRange(variable);
                ex.Add(new Term("-", TermType.Operator, 1));
                variable = Decision.SymbolicCalculation(ex.ToArray(), ref context);
            }
            string pfx = variable[variable.Length - 1].Text;
            if (pfx == Functions.Mat || pfx == Functions.Sys)
            {
                // The result excludes the two size terms. Example: a 2 x 2 mat has ChildCount 6
                // and gives 4.
                return variable[variable.Length-1].ChildCount - 2;//sys and mat also hold rows and columns
            }
            else if (pfx == Functions.Stack || pfx == Functions.Augment )
            {
                // For stack and augment the count is left to length(), evaluated, and its first
                // term parsed as an integer. A non-integer text would throw here.
                List<Term> exp = new List<Term>();
                exp.AddRange(variable);
                exp.Add(new Term(Functions.Length, TermType.Function, 1));
                exp.Add(new Term(Functions.Eval, TermType.Function, 1));
                return Int32.Parse(Decision.Preprocessing(exp.ToArray(), ref context)[0].Text);
            }
            // Any other expression counts as 0 elements, including a plain scalar.
            return 0;
        }
    }

	/// <summary>
	/// strjoin function<br />
	/// <a href="http://php.net/manual/en/function.implode.php">http://php.net/manual/en/function.implode.php</a>
	/// </summary>
	public class strjoin
	{
		/// <summary>
		/// PrimitiveName<br/>
		/// I used camelCase otherwise I'll get always the same name as the TalviMex native function
		/// </summary>
		public static string TalviMexPrimitiveName = "strjoin";

		/// <summary>
		/// strjoin tooltip and description
		/// </summary>
		public static TermInfo GetTermInfos()
		{
            return new TermInfo(
				TalviMexPrimitiveName, 		//TalviMex function name
				TermType.Function, 			//Type of the function, generic or a primitive
				"Concatenates the elements of a specified array or the members of a collection \"2:ColumnVector\", using the specified separator \"1:string\" between each element or member.", 			//just a little help for the user
				FunctionSections.Strings,
				true,						//true to have a preview of the result in the TalviMex Studio Worksheet Area
				new ArgumentInfo(ArgumentSections.String), //expected argument
				new ArgumentInfo(ArgumentSections.Lists)
				);
		}

		/// <summary>
		/// Check if the function is supported by this primitive
		/// </summary>
		/// <param name="root">Term</param>
		/// <returns>true if the function is supported</returns>
		public static bool IsSupport(Term root)
		{
			if (root.Text == TalviMexPrimitiveName && root.ChildCount == 2)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Evaluation function; it will be triggered when the "evaluate" command will be used<br />
		/// It acts as a wrapper for the primitive embedded codes
		/// </summary>
		/// <param name="root">Term[] Root term (function)</param>
		/// <param name="args">Term[][] Multidimensional arguments</param>
		/// <param name="context">Store</param>
		/// <param name="result">Term[] Resulting symbolic form</param>
		/// <returns>Term[] returns the symbolic result of the Primitives embedded code</returns>
		public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
		{
			Term[] glue = Decision.Preprocessing(args[0], ref context);
			Term[] pieces = Decision.Preprocessing(args[1], ref context);
            result = Join(glue, pieces, context);
			return true;
		}

		/// <summary>Function to join a string vector into a string.</summary>
		/// <param name="glue">Glue term</param>
		/// <param name="pieces">List of pieces as terms</param>
		/// <returns>The joined string</returns>
		public static Term[] Join(Term[] glue, Term[] pieces, Store context)
		{
			// The separator must be one quoted string term. An expression or a number is rejected
			// with IllegalArgument.
			if(glue.Length > 1 || !glue[0].Text.StartsWith("\"")){
			    throw new EvaluationException(Errors.IllegalArgument);
			}
			List<String> strArray = new List<string>();
			// Walks the postfix terms from the end. Text terms are gathered in reverse and put
			// back in order by the Reverse call below.
			for(int i = pieces.Length-1; i > -1; ){
				if(pieces[i].Type == TermType.Function && pieces[i].ChildCount > 2 ){
					if(pieces[i].Text == Functions.Mat || pieces[i].Text == Functions.Sys){
						// A mat or sys term is followed in reverse order by its column and row
						// counts. Stepping back 3 skips all three, so only the elements are
						// joined.
						i -= 3;
						continue;
					}
				}
				// Each string leaf loses its first and last character, the quotes. A leaf that is
				// not a string, such as a number, fails the test.
				if(pieces[i].ChildCount == 0 && pieces[i].Text.StartsWith("\"")){
					strArray.Add( pieces[i].Text.Substring(1, pieces[i].Text.Length-2) );
				}else{
			        // Any number, operator or function inside the list, such as an unevaluated
			        // expression, makes the whole call fail.
			        throw new EvaluationException(Errors.IllegalArgument);
			    }
				i--;
			}
			strArray.Reverse();
			// The glue is unquoted the same way. An empty separator concatenates the pieces
			// directly.
			string strPlain = string.Join(glue[0].Text.Substring(1, glue[0].Text.Length-2), strArray.ToArray());
			Term[] strTerm = new Term[1];
			// Strings are held as Number terms whose text includes the quotes, so the quotes are
			// added back around the joined text.
			strTerm[0] = new Term("\""+strPlain+"\"", TermType.Number, 0);
			return strTerm;
		}


	}//end strjoin class

	/// <summary>
	/// strsplit function
	/// </summary>
	public class strsplit
	{
		/// <summary>
		/// PrimitiveName<br/>
		/// I used camelCase otherwise I'll get always the same name as the TalviMex native function
		/// </summary>
		public static string TalviMexPrimitiveName = "strsplit";

		/// <summary>
		/// strsplit tooltip and description
		/// </summary>
		public static TermInfo GetTermInfos()
		{
            return new TermInfo(
				TalviMexPrimitiveName, 		//TalviMex function name
				TermType.Function, 			//Type of the function, generic or a primitive
				"Split \"1:string\" every time \"2:string\" is found.", 			//just a little help for the user
				FunctionSections.Strings,
				true,						//true to have a preview of the result in the TalviMex Studio Worksheet Area
				new ArgumentInfo(ArgumentSections.String), //expected argument
				new ArgumentInfo(ArgumentSections.String)
				);
		}

		/// <summary>
		/// Check if the function is supported by this primitive
		/// </summary>
		/// <param name="root">Term</param>
		/// <returns>true if the function is supported</returns>
		public static bool IsSupport(Term root)
		{
			if (root.Text == TalviMexPrimitiveName && root.ChildCount == 2)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Evaluation function; it will be triggered when the "evaluate" command will be used<br />
		/// It acts as a wrapper for the primitive embedded codes
		/// </summary>
		/// <param name="root">Term[] Root term (function)</param>
		/// <param name="args">Term[][] Multidimensional arguments</param>
		/// <param name="context">Store</param>
		/// <param name="result">Term[] Resulting symbolic form</param>
		/// <returns>Term[] returns the symbolic result of the Primitives embedded code</returns>
		public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
		{
			Term[] pieces = Decision.Preprocessing(args[0], ref context);
			Term[] glue = Decision.Preprocessing(args[1], ref context);
            result = Explode(pieces, glue, context);
			return true;
		}

		/// <summary>Function to split a string at a character and create a string vector.</summary>
		/// <returns>The string vector of text split at the delimiter</returns>
		public static Term[] Explode(Term[] text, Term[] delimiter, Store context)
		{
			// Both arguments must each be a single quoted string term. Anything else raises
			// IllegalArgument before any splitting happens.
			if(text.Length > 1 || delimiter.Length > 1 || !text[0].Text.StartsWith("\"") || !delimiter[0].Text.StartsWith("\"")  ){
			    throw new EvaluationException(Errors.IllegalArgument);
			}
			string s = text[0].Text.Substring(1, text[0].Text.Length-2);
			// StringSplitOptions.None keeps empty pieces. Example: splitting "a,,b" at "," gives
			// "a", "", "b"; text without the delimiter gives one piece.
			string[] strArray = s.Split(new string[]{delimiter[0].Text.Substring(1, delimiter[0].Text.Length-2)}, StringSplitOptions.None);
			List<Term> expr = new List<Term>();
			for(int i = 0; i < strArray.Length; i++){
				expr.Add(new Term("\""+strArray[i]+"\"", TermType.Number, 0));
			}
			// In postfix this is mat(pieces..., n, 1): an n x 1 column vector whose child count is
			// n + 2.
			expr.Add(new Term(strArray.Length.ToString(), TermType.Number, 0));
			expr.Add(new Term("1", TermType.Number, 0));
			expr.Add(new Term(Functions.Mat, TermType.Function, strArray.Length+2));
			return Decision.Preprocessing(expr.ToArray(), ref context);
		}
	}//end strsplit class

	/// <summary>
	/// strtolower function
	/// </summary>
	public class strtolower
	{
		/// <summary>
		/// PrimitiveName<br/>
		/// I used camelCase otherwise I'll get always the same name as the TalviMex native function
		/// </summary>
		public static string TalviMexPrimitiveName = "strtolower";

		/// <summary>
		/// strtolower tooltip and description
		/// </summary>
		public static TermInfo GetTermInfos()
		{
            return new TermInfo(
				TalviMexPrimitiveName, 		//TalviMex function name
				TermType.Function, 			//Type of the function, generic or a primitive
				"Returns strings with all alphabetic characters converted to lowercase.", 			//just a little help for the user
				FunctionSections.Strings,
				true,						//true to have a preview of the result in the TalviMex Studio Worksheet Area
				new ArgumentInfo(ArgumentSections.String) //expected argument
				);
		}

		/// <summary>
		/// Check if the function is supported by this primitive
		/// </summary>
		/// <param name="root">Term</param>
		/// <returns>true if the function is supported</returns>
		public static bool IsSupport(Term root)
		{
			if (root.Text == TalviMexPrimitiveName && root.ChildCount == 1)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Evaluation function; it will be triggered when the "evaluate" command will be used<br />
		/// It acts as a wrapper for the primitive embedded codes
		/// </summary>
		/// <param name="root">Term[] Root term (function)</param>
		/// <param name="args">Term[][] Multidimensional arguments</param>
		/// <param name="context">Store</param>
		/// <param name="result">Term[] Resulting symbolic form</param>
		/// <returns>Term[] returns the symbolic result of the Primitives embedded code</returns>
		public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
		{
			Term[] operand = Decision.Preprocessing(args[0], ref context);
            result = LowercaseString(operand, context);
			return true;
		}

		/// <summary>Make a string lowercase.</summary>
		/// <returns><i>string</i> with all alphabetic characters converted to lowercase</returns>
		public static Term[] LowercaseString(Term[] variable, Store context)
		{
			List<Term> exp = new List<Term>();
			// Only quoted Number terms, which are strings, are changed. Every other term is
			// copied, so vectors of strings and mixed expressions keep their structure.
			for (int i = variable.Length - 1; i > -1; i--){
				if(variable[i].Type == TermType.Number && variable[i].Text.StartsWith("\"")){
					// The quotes pass through ToLower unchanged, so the term stays a valid string.
					exp.Insert(0, new Term(variable[i].Text.ToLower(), TermType.Number, 0));
				}else{
					exp.Insert(0, variable[i]);
				}
			}
			// The rebuilt terms are preprocessed so that lowered strings inside a vector or
			// expression are evaluated again.
			return Decision.Preprocessing(exp.ToArray(), ref context);
		}
	}//end strtolower class

	/// <summary>
	/// strtoupper function
	/// </summary>
	public class strtoupper
	{
		/// <summary>
		/// PrimitiveName<br/>
		/// I used camelCase otherwise I'll get always the same name as the TalviMex native function
		/// </summary>
		public static string TalviMexPrimitiveName = "strtoupper";

		/// <summary>
		/// strtoupper tooltip and description
		/// </summary>
		public static TermInfo GetTermInfos()
		{
            return new TermInfo(
				TalviMexPrimitiveName, 		//TalviMex function name
				TermType.Function, 			//Type of the function, generic or a primitive
				"Returns strings with all alphabetic characters converted to uppercase.", 			//just a little help for the user
				FunctionSections.Strings,
				true,						//true to have a preview of the result in the TalviMex Studio Worksheet Area
				new ArgumentInfo(ArgumentSections.String) //expected argument
				);
		}

		/// <summary>
		/// Check if the function is supported by this primitive
		/// </summary>
		/// <param name="root">Term</param>
		/// <returns>true if the function is supported</returns>
		public static bool IsSupport(Term root)
		{
			if (root.Text == TalviMexPrimitiveName && root.ChildCount == 1)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Evaluation function; it will be triggered when the "evaluate" command will be used<br />
		/// It acts as a wrapper for the primitive embedded codes
		/// </summary>
		/// <param name="root">Term[] Root term (function)</param>
		/// <param name="args">Term[][] Multidimensional arguments</param>
		/// <param name="context">Store</param>
		/// <param name="result">Term[] Resulting symbolic form</param>
		/// <returns>Term[] returns the symbolic result of the Primitives embedded code</returns>
		public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
		{
			Term[] operand = Decision.Preprocessing(args[0], ref context);
            result = UppercaseString(operand, context);
			return true;
		}

		/// <summary>Make a string capitalized.</summary>
		/// <returns><i>string</i> with all alphabetic characters converted to uppercase</returns>
		public static Term[] UppercaseString(Term[] variable, Store context)
		{
			List<Term> exp = new List<Term>();
			// Walks backwards and inserts at the front, which keeps the original postfix order.
			// This mirrors LowercaseString, with the same rule that only quoted Number terms
			// change.
			for (int i = variable.Length - 1; i > -1; i--){
				if(variable[i].Type == TermType.Number && variable[i].Text.StartsWith("\"")){
					exp.Insert(0, new Term(variable[i].Text.ToUpper(), TermType.Number, 0));
				}else{
					exp.Insert(0, variable[i]);
				}
			}
			return Decision.Preprocessing(exp.ToArray(), ref context);
		}
	}//end strtoupper class
}

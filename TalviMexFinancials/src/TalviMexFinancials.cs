/*
 * Registers a set of time-value-of-money functions and, when the host asks it to evaluate a call
 * to one of them, rewrites the call into a postfix term array that is handed back as the result.
 * Initialize fills the term and dependency tables that the interface properties return, so it has
 * to run before those properties are read. ExpressionEvaluation dispatches on the function text
 * and its argument count. It runs each argument through Decision.Preprocessing against the shared
 * context, then splices the results together with operator terms. CalcInterest builds (1+rate)^n,
 * and CalcPayment builds the level payment on top of it. fvc and npv work differently: they
 * evaluate their inputs to doubles, loop over the cash-flow elements and return one number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using Expression = TalviMex.Math.Numeric.Expression;

namespace TalviMexFinancials
{
    /// <summary>
    /// Main class of plug-in for MathStudio.
    /// Implement IPluginLowLevelEvaluation interface.
    /// </summary>
    public class TalviMexFinancials : IPluginLowLevelEvaluation
    {
        #region IPlugin Members

        /// <summary>
        /// Signature table returned through TermsHandled; it stays null until Initialize assigns
        /// it. fv and pv each appear twice, with three and with four arguments, and
        /// ExpressionEvaluation picks the formula from the call's ChildCount rather than from this
        /// table.
        /// </summary>
        TermInfo[] termInfos;
        TermInfo[] IPluginHandleEvaluation.TermsHandled { get { return termInfos; } }

        /// <summary>
        /// Dependency list returned through Dependences; like termInfos, it is null until
        /// Initialize runs.
        /// </summary>
        AssemblyInfo[] assemblyInfos;
        AssemblyInfo[] IPlugin.Dependences { get { return assemblyInfos; } }

        /// <summary>
        /// Nothing to release: the object holds only the two arrays built in Initialize.
        /// </summary>
        void IDisposable.Dispose()
        {
        }

        /// <summary>
        /// Initialization of the plugin (all Terms likely to be handled)
        /// </summary>
        void IPlugin.Initialize()
        {
            //The plug-in depends on TalviMex Studio
            assemblyInfos = new AssemblyInfo[] { 
                new AssemblyInfo("TalviMex Studio", new Version(0, 95), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")),
            };

            // Each entry gives the function name, its help text with the argument order, and one
            // ArgumentInfo per argument. The argument counts here match the ChildCount tests in
            // ExpressionEvaluation. fvc and npv mark their second argument as LastVectorArg, and
            // those cases read that argument element by element.
            termInfos = new TermInfo[] {
                new TermInfo("bal", TermType.Function, " (rate,nper,pv,per) - Returns remaining balance.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("cnper", TermType.Function, " (rate,pv,fv) - Returns number of compounding periods for an investment.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("crate", TermType.Function, " (nper,pv,fv) - Returns interest rate.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("cumint", TermType.Function, " (rate,nper,pv,per) - Returns cumulative interest paid.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("cumprn", TermType.Function, " (rate,nper,pv,per) - Returns cumulative principle paid.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("fv", TermType.Function, " (rate,nper,pv) - Returns future value.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("fv", TermType.Function, " (rate,nper,pv,freq) - Returns future value.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("fva", TermType.Function, " (rate,nper,pmt) - Returns future value of an annuity.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("fvc", TermType.Function, " (rate,pmt) - Returns future value of cash flow.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.LastVectorArg),
                    }),
                new TermInfo("npv", TermType.Function, " (rate,pmt) - Calculate net present value of a cash flow.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.LastVectorArg),
                    }),
                new TermInfo("pmt", TermType.Function, " (rate,nper,fv) - Calculate payments for a loan or the future value of an investment.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("prnpmt", TermType.Function, " (rate,nper,pv,per) - Calculate principle payment for period.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("intpmt", TermType.Function, " (rate,nper,pf,per) - Calculate interest payment for period.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("pv", TermType.Function, " (rater,nper,fv) - Returns present value.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
                new TermInfo("pv", TermType.Function, " (rate,nper,fv,freq) - Returns present value.", FunctionSections.None, true,
                    new ArgumentInfo[]{
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                        new ArgumentInfo(ArgumentSections.Term),
                    }),
            };
        }
        #endregion

        #region IPluginLowLevelEvaluation Members

        /// <summary>
        /// Explication and calculation of user's terms
        /// </summary>
        /// <param name="root">Function of the expression</param>
        /// <param name="args">Arguments of the function.</param>
        /// <param name="context">Stor of the expression</param>
        /// <param name="result">Result of the function calculation.Prohibited to changed if you didn't intent to handle the expression</param>
        /// <returns>True if expression was handled otherwise false.</returns>
        bool IPluginLowLevelEvaluation.ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            //first we have to check if this term is handled by you plugin of not
            if (root.Type != TermType.Function)
                return false;

            // Only the names in this switch are handled. Any other function name, or a known name
            // with an argument count that no branch accepts, falls through to return false and
            // leaves result untouched, as the parameter contract requires.
            switch (root.Text)
            {
                // bal: remaining balance after per payments, built as (1+rate)^per*pv -
                // ((1+rate)^per - 1)/rate*pmt. Example with rate 0.1, nper 2, pv 100, per 1:
                // 1.1*100 - (0.1/0.1)*57.619 = 52.381.
                case "bal":
                    // Type and text are already known to match at this point, so the argument
                    // count is the deciding part; a call with a different count breaks out and is
                    // reported as not handled.
                    if (root.Type == TermType.Function & root.Text == "bal" & root.ChildCount == 4)
                    {
                        // Arguments are preprocessed left to right with the same context passed by
                        // reference, so whatever one call leaves in context is what the next call
                        // sees. The returned arrays are then spliced in as postfix operands.
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tPv = Decision.Preprocessing(args[2], ref context);
                        Term[] tPer = Decision.Preprocessing(args[3], ref context);

                        // Two exponents are in play: tInterest is raised to per, while CalcPayment
                        // raises to nper internally. Swapping them changes the balance.
                        Term[] tInterest = CalcInterest(tRate, tPer, context); //(1+rate)^per
                        Term[] tPayment = CalcPayment(tRate, tNper, tPv, context);

                        List<Term> tList = new List<Term>();
                        tList.AddRange(tInterest);
                        tList.AddRange(tPv);
                        tList.Add(new Term("*", TermType.Operator, 2));
                        tList.AddRange(tInterest);
                        tList.Add(new Term("1", TermType.Numeric, 0));
                        tList.Add(new Term("-", TermType.Operator, 2));
                        tList.AddRange(tRate);
                        tList.Add(new Term("/", TermType.Operator, 2));
                        tList.AddRange(tPayment);
                        tList.Add(new Term("*", TermType.Operator, 2));
                        // The final minus pairs the grown principal with the paid-down amount;
                        // moving it would change which operands every earlier operator takes.
                        tList.Add(new Term("-", TermType.Operator, 2));

                        // result holds the built term sequence; no numeric value is computed in
                        // this case.
                        result = tList.ToArray();
                        return true;
                    }
                    break;

                // cnper: pushes fv/pv and then 1+rate as the two operands of the two-argument Log
                // function. Example with rate 0.1, pv 100, fv 121: the operands are 1.21 and 1.1.
                case "cnper":
                    if (root.Type == TermType.Function & root.Text == "cnper" & root.ChildCount == 3)
                    {
                        // The argument order is rate, pv, fv, which differs from the rate, nper,
                        // ... order of most other functions here.
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tPv = Decision.Preprocessing(args[1], ref context);
                        Term[] tFv = Decision.Preprocessing(args[2], ref context);

                        List<Term> tList = new List<Term>();
                        tList.AddRange(tFv);
                        tList.AddRange(tPv);
                        tList.Add(new Term("/", TermType.Operator, 2));
                        tList.Add(new Term("1", TermType.Numeric, 0));
                        tList.AddRange(tRate);
                        tList.Add(new Term("+", TermType.Operator, 2));
                        // The child count of 2 matches the two operands pushed just before it.
                        tList.Add(new Term(TalviMex.Manager.Functions.Log, TermType.Function, 2));

                        result = tList.ToArray();
                        return true;
                    }
                    break;

                // crate: passes fv/pv and nper to Nthroot and subtracts 1 from its result. Example
                // with nper 2, pv 100, fv 121: the operands are 1.21 and 2.
                case "crate":
                    if (root.Type == TermType.Function & root.Text == "crate" & root.ChildCount == 3)
                    {
                        Term[] tNper = Decision.Preprocessing(args[0], ref context);
                        Term[] tPv = Decision.Preprocessing(args[1], ref context);
                        Term[] tFv = Decision.Preprocessing(args[2], ref context);

                        List<Term> tList = new List<Term>();
                        tList.AddRange(tFv);
                        tList.AddRange(tPv);
                        tList.Add(new Term("/", TermType.Operator, 2));
                        tList.AddRange(tNper);
                        tList.Add(new Term(TalviMex.Manager.Functions.Nthroot, TermType.Function, 2));
                        tList.Add(new Term("1", TermType.Numeric, 0));
                        // In postfix, x 1 - means x - 1, not 1 - x.
                        tList.Add(new Term("-", TermType.Operator, 2));

                        result = tList.ToArray();
                        return true;
                    }
                    break;

                // cumint: cumulative interest over the first per periods, (I-1)*pv -
                // ((I-1-rate*per)/rate)*pmt, with I = (1+rate)^per. Example with rate 0.1, nper 2,
                // pv 100, per 2: 21 - 0.1*57.619 = 15.238, which is 10 for period one plus 5.238
                // for period two.
                case "cumint":
                    if (root.Type == TermType.Function & root.Text == "cumint" & root.ChildCount == 4)
                    {
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tPv = Decision.Preprocessing(args[2], ref context);
                        Term[] tPer = Decision.Preprocessing(args[3], ref context);

                        // tInterest is spliced in twice below, so its terms appear twice in the
                        // output.
                        Term[] tInterest = CalcInterest(tRate, tPer, context); //(1+rate)^per
                        Term[] tPayment = CalcPayment(tRate, tNper, tPv, context);

                        List<Term> tList = new List<Term>();
                        tList.AddRange(tInterest);
                        tList.Add(new Term("1", TermType.Numeric, 0));
                        tList.Add(new Term("-", TermType.Operator, 2));
                        tList.AddRange(tPv);
                        tList.Add(new Term("*", TermType.Operator, 2));
                        tList.AddRange(tInterest);
                        tList.AddRange(tRate);
                        tList.AddRange(tPer);
                        tList.Add(new Term("*", TermType.Operator, 2));
                        tList.Add(new Term("-", TermType.Operator, 2));
                        tList.Add(new Term("1", TermType.Numeric, 0));
                        tList.Add(new Term("-", TermType.Operator, 2));
                        tList.AddRange(tRate);
                        tList.Add(new Term("/", TermType.Operator, 2));
                        tList.AddRange(tPayment);
                        tList.Add(new Term("*", TermType.Operator, 2));
                        tList.Add(new Term("-", TermType.Operator, 2));

                        result = tList.ToArray();
                        return true;
                    }
                    break;

                // cumprn: cumulative principal over the first per periods, (1-I)*pv +
                // ((I-1)/rate)*pmt. Example with rate 0.1, nper 2, pv 100, per 1: -10 + 57.619 =
                // 47.619, the first payment less its 10 of interest.
                case "cumprn":
                    if (root.Type == TermType.Function & root.Text == "cumprn" & root.ChildCount == 4)
                    {
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tPv = Decision.Preprocessing(args[2], ref context);
                        Term[] tPer = Decision.Preprocessing(args[3], ref context);

                        Term[] tInterest = CalcInterest(tRate, tPer, context); //(1+rate)^per
                        Term[] tPayment = CalcPayment(tRate, tNper, tPv, context);

                        List<Term> tList = new List<Term>();
                        tList.Add(new Term("1", TermType.Numeric, 0));
                        tList.AddRange(tInterest);
                        tList.Add(new Term("-", TermType.Operator, 2));
                        tList.AddRange(tPv);
                        tList.Add(new Term("*", TermType.Operator, 2));
                        tList.AddRange(tInterest);
                        tList.Add(new Term("1", TermType.Numeric, 0));
                        tList.Add(new Term("-", TermType.Operator, 2));
                        tList.AddRange(tRate);
                        tList.Add(new Term("/", TermType.Operator, 2));
                        tList.AddRange(tPayment);
                        tList.Add(new Term("*", TermType.Operator, 2));
                        tList.Add(new Term("+", TermType.Operator, 2));

                        result = tList.ToArray();
                        return true;
                    }
                    break;

                // pmt: the third argument goes into CalcPayment's pv slot, so the result is
                // (1+rate)^nper*rate/((1+rate)^nper-1) times that value. Example with rate 0.1,
                // nper 2, value 100: 57.619.
                case "pmt":
                    if (root.Type == TermType.Function & root.Text == "pmt" & root.ChildCount == 3)
                    {
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tFv = Decision.Preprocessing(args[2], ref context);

                        result = CalcPayment(tRate, tNper, tFv, context);
                        return true;
                    }
                    break;

                // Two overloads share this case. ChildCount chooses between them, and any other
                // count breaks out unhandled.
                case "fv":
                    //fv (rate, nper, pmt) (cash flow function)
                    if (root.Type == TermType.Function & root.Text == "fv" & root.ChildCount == 3)
                    {
                        // The second argument is used as the exponent and the third as the
                        // multiplier.
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tPmt = Decision.Preprocessing(args[2], ref context);

                        List<Term> tAdd = new List<Term>();

                        //fv (rate, nper, pmt) (cash flow function)
                        tAdd.AddRange(CalcInterest(tRate, tNper, context));
                        // Example with rate 0.1, nper 2, pmt 100: 1.21*100 = 121.
                        tAdd.AddRange(tPmt);
                        tAdd.Add(new Term("*", TermType.Operator, 2));

                        result = tAdd.ToArray();
                        return true;
                    }
                    //fv (rate, nper, pmt, freq) (cash flow function)
                    if (root.Type == TermType.Function & root.Text == "fv" & root.ChildCount == 4)
                    {
                        // The four-argument form divides rate by freq and uses nper*freq as the
                        // exponent: (1+rate/freq)^(nper*freq)*pmt. Example with rate 0.12, nper 1,
                        // pmt 100, freq 12: 1.01^12*100 is about 112.68.
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tPmt = Decision.Preprocessing(args[2], ref context);
                        Term[] tFreq = Decision.Preprocessing(args[3], ref context);

                        List<Term> tAdd = new List<Term>();

                        //fv (rate, nper, pmt, freq) (cash flow function)
                        tAdd.Add(new Term("1", TermType.Numeric, 0));
                        tAdd.AddRange(tRate);
                        tAdd.AddRange(tFreq);
                        tAdd.Add(new Term("/", TermType.Operator, 2));
                        tAdd.Add(new Term("+", TermType.Operator, 2));
                        tAdd.AddRange(tNper);
                        tAdd.AddRange(tFreq);
                        tAdd.Add(new Term("*", TermType.Operator, 2));
                        tAdd.Add(new Term("^", TermType.Operator, 2));
                        tAdd.AddRange(tPmt);
                        tAdd.Add(new Term("*", TermType.Operator, 2));

                        result = tAdd.ToArray();
                        return true;
                    }
                    break;

                // fva: ((1+rate)^nper - 1)/rate*pmt. Example with rate 0.1, nper 2, pmt 100:
                // 0.21/0.1*100 = 210. A rate of 0 makes the divisor 0.
                case "fva":
                    if (root.Type == TermType.Function & root.Text == "fva" & root.ChildCount == 3)
                    {
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tPmt = Decision.Preprocessing(args[2], ref context);

                        List<Term> tAdd = new List<Term>();

                        //fva (rate, nper, pmt) (cash flow function)
                        tAdd.AddRange(CalcInterest(tRate, tNper, context));
                        tAdd.Add(new Term("1", TermType.Numeric, 0));
                        tAdd.Add(new Term("-", TermType.Operator, 2));
                        tAdd.AddRange(tRate);
                        tAdd.Add(new Term("/", TermType.Operator, 2));
                        tAdd.AddRange(tPmt);
                        tAdd.Add(new Term("*", TermType.Operator, 2));

                        result = tAdd.ToArray();
                        return true;
                    }
                    break;

                // fvc: unlike the formula cases, it evaluates the rate and the cash flow
                // numerically and returns a single number.
                case "fvc":
                    if (root.Type == TermType.Function & root.Text == "fvc" & root.ChildCount == 2)
                    {
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        // The cash flow must evaluate to something with Rows, and its row count,
                        // cast to int, sets the number of periods. The rate must evaluate to a
                        // single number.
                        Term[] CashFlow = Decision.Preprocessing(args[1], ref context);

                        //Number of periods
                        int nper = (int)Expression.Calculate(CashFlow, context).Rows().obj.ToDouble();
                        //Interest value
                        double interest = Expression.Calculate(tRate, context).obj.ToDouble();
                        //FV value
                        double FV = 0;

                        // One list is cleared and reused on every pass. Each pass builds CashFlow
                        // i El, asks El for element i, and evaluates that to a double.
                        List<Term> tTerms = new List<Term>();
                        //loop the term array
                        for (int i = 1; i <= nper; i++)
                        {
                            tTerms.Clear();
                            tTerms.AddRange(CashFlow);
                            tTerms.Add(new Term(i.ToString(), TermType.Numeric, 0));
                            tTerms.Add(new Term(TalviMex.Manager.Functions.El, TermType.Function, 2));
                            double item = Expression.Calculate(tTerms.ToArray(), context).obj.ToDouble();
                            // Element i compounds for nper-i periods, so the last element is added
                            // as it is. Example with rate 0.1 and flows 100, 100: 100*1.1 + 100 =
                            // 210, the same as fva(0.1,2,100).
                            FV = FV + item * System.Math.Pow(1 + interest, nper - i);
                        }

                        // The sum goes back into terms through its string form. With zero rows the
                        // loop never runs and the result is 0.
                        result = Converter.ToTerms(FV.ToString());
                        return true;
                    }
                    break;

                // npv: the same numeric loop as fvc, but it discounts each element instead of
                // compounding it.
                case "npv":
                    if (root.Type == TermType.Function & root.Text == "npv" & root.ChildCount == 2)
                    {
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] CashFlow = Decision.Preprocessing(args[1], ref context);

                        //Number of periods
                        int nper = (int)Expression.Calculate(CashFlow, context).Rows().obj.ToDouble();
                        //Interest value
                        double interest = Expression.Calculate(tRate, context).obj.ToDouble();
                        //NPV value
                        double NPV = 0;

                        List<Term> tTerms = new List<Term>();
                        //loop the term array
                        for (int i = 1; i <= nper; i++)
                        {
                            tTerms.Clear();
                            tTerms.AddRange(CashFlow);
                            tTerms.Add(new Term(i.ToString(), TermType.Numeric, 0));
                            tTerms.Add(new Term(TalviMex.Manager.Functions.El, TermType.Function, 2));
                            double item = Expression.Calculate(tTerms.ToArray(), context).obj.ToDouble();
                            // Element i is divided by (1+rate)^(i-1), so the first element is not
                            // discounted. Example with rate 0.1 and flows -100, 110: -100 +
                            // 110/1.1 = 0.
                            NPV = NPV + item / System.Math.Pow(1 + interest, i - 1);
                        }

                        result = Converter.ToTerms(NPV.ToString());
                        return true;
                    }
                    break;

                // prnpmt: principal part of payment number per, (pmt - rate*pv)*(1+rate)^(per-1).
                case "prnpmt":
                    if (root.Type == TermType.Function & root.Text == "prnpmt" & root.ChildCount == 4)
                    {
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tPv = Decision.Preprocessing(args[2], ref context);
                        Term[] tPer = Decision.Preprocessing(args[3], ref context);

                        // tInterest is assigned only after per has been reduced by one.
                        Term[] tInterest = null;
                        Term[] tPayment = CalcPayment(tRate, tNper, tPv, context);

                        List<Term> tTerms = new List<Term>();
                        tTerms.AddRange(tPer);
                        tTerms.Add(new Term("1", TermType.Numeric, 0));
                        tTerms.Add(new Term("-", TermType.Operator, 2));
                        // per is replaced by per-1 before the exponent is built, so period 1 uses
                        // exponent 0 and gets the first payment's principal unchanged.
                        tPer = Decision.Preprocessing(tTerms.ToArray(), ref context);

                        tInterest = CalcInterest(tRate, tPer, context);

                        // The same list is cleared and reused for the final formula.
                        tTerms.Clear();
                        tTerms.AddRange(tPayment);
                        tTerms.AddRange(tRate);
                        tTerms.AddRange(tPv);
                        tTerms.Add(new Term("*", TermType.Operator, 2));
                        tTerms.Add(new Term("-", TermType.Operator, 2));
                        tTerms.AddRange(tInterest);
                        // Example with rate 0.1, nper 2, pv 100: per 1 gives (57.619 - 10)*1 =
                        // 47.619, and per 2 gives 47.619*1.1 = 52.381.
                        tTerms.Add(new Term("*", TermType.Operator, 2));

                        result = tTerms.ToArray();
                        return true;
                    }
                    break;

                // intpmt: interest in period per is rate times the balance left after per-1
                // periods. The third argument is used as the present value.
                case "intpmt":
                    if (root.Type == TermType.Function & root.Text == "intpmt" & root.ChildCount == 4)
                    {
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tPv = Decision.Preprocessing(args[2], ref context);
                        Term[] tPer = Decision.Preprocessing(args[3], ref context);

                        Term[] tInterest = null;
                        Term[] tPayment = CalcPayment(tRate, tNper, tPv, context);

                        List<Term> tTerms = new List<Term>();
                        tTerms.AddRange(tPer);
                        tTerms.Add(new Term("1", TermType.Numeric, 0));
                        tTerms.Add(new Term("-", TermType.Operator, 2));
                        // As in prnpmt, the exponent becomes per-1, so the balance is the one at
                        // the start of period per.
                        tPer = Decision.Preprocessing(tTerms.ToArray(), ref context);

                        tInterest = CalcInterest(tRate, tPer, context);

                        tTerms.Clear();
                        tTerms.AddRange(tInterest);
                        tTerms.AddRange(tPv);
                        tTerms.Add(new Term("*", TermType.Operator, 2));
                        tTerms.AddRange(tInterest);
                        tTerms.Add(new Term("1", TermType.Numeric, 0));
                        tTerms.Add(new Term("-", TermType.Operator, 2));
                        tTerms.AddRange(tRate);
                        tTerms.Add(new Term("/", TermType.Operator, 2));
                        tTerms.AddRange(tPayment);
                        tTerms.Add(new Term("*", TermType.Operator, 2));
                        tTerms.Add(new Term("-", TermType.Operator, 2));
                        tTerms.AddRange(tRate);
                        // (I*pv - ((I-1)/rate)*pmt)*rate with I = (1+rate)^(per-1). Example with
                        // rate 0.1, nper 2, pv 100, per 2: (110 - 57.619)*0.1 = 5.238; per 1 gives
                        // 100*0.1 = 10.
                        tTerms.Add(new Term("*", TermType.Operator, 2));

                        result = tTerms.ToArray();
                        return true;
                    }
                    break;

                // pv: divides the future value by the growth factor. ChildCount picks the
                // overload, mirroring fv.
                case "pv":
                    if (root.Type == TermType.Function & root.Text == "pv" & root.ChildCount == 3)
                    {
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tFv = Decision.Preprocessing(args[2], ref context);

                        List<Term> tDiv = new List<Term>();

                        //pv (rate, nper, fv) (cash flow function)
                        tDiv.AddRange(tFv);
                        tDiv.AddRange(CalcInterest(tRate, tNper, context));
                        // fv is pushed first, so it is the numerator. Example with rate 0.1, nper
                        // 2, fv 121: 121/1.21 = 100.
                        tDiv.Add(new Term("/", TermType.Operator, 2));

                        result = tDiv.ToArray();
                        return true;
                    }
                    //pv (rate, nper, pmt, freq) (cash flow function)
                    if (root.Type == TermType.Function & root.Text == "pv" & root.ChildCount == 4)
                    {
                        // Four-argument form: fv/(1+rate/freq)^(nper*freq). Example with rate
                        // 0.12, nper 1, fv 112.68, freq 12: about 100.
                        Term[] tRate = Decision.Preprocessing(args[0], ref context);
                        Term[] tNper = Decision.Preprocessing(args[1], ref context);
                        Term[] tFv = Decision.Preprocessing(args[2], ref context);
                        Term[] tFreq = Decision.Preprocessing(args[3], ref context);

                        List<Term> tDiv = new List<Term>();

                        //pv (rate, nper, pmt, freq) (cash flow function)
                        tDiv.AddRange(tFv);
                        tDiv.Add(new Term("1", TermType.Numeric, 0));
                        tDiv.AddRange(tRate);
                        tDiv.AddRange(tFreq);
                        tDiv.Add(new Term("/", TermType.Operator, 2));
                        tDiv.Add(new Term("+", TermType.Operator, 2));
                        tDiv.AddRange(tNper);
                        tDiv.AddRange(tFreq);
                        tDiv.Add(new Term("*", TermType.Operator, 2));
                        tDiv.Add(new Term("^", TermType.Operator, 2));
                        // The last / divides fv, the first operand pushed, by the whole power.
                        tDiv.Add(new Term("/", TermType.Operator, 2));

                        result = tDiv.ToArray();
                        return true;
                    }
                    break;
            }

            //Term was not handled
            return false;
        }

        /// <summary>
        /// Calculate interest
        /// 
        /// (1+rate)^nper
        /// 
        /// </summary>
        /// <param name="tRate"></param>
        /// <param name="tNper"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public Term[] CalcInterest(Term[] tRate, Term[] tNper, Store store)
        {
            // Builds 1 rate + nper ^ in postfix. store is a by-value parameter, so anything
            // Preprocessing assigns to it through ref stays inside this method and is never seen
            // by the caller.
            List<Term> tList = new List<Term>();

            //Calculate:
                //
                // (1+rate)^nper

            tList.Add(new Term("1", TermType.Numeric, 0));
            tList.AddRange(tRate);
            tList.Add(new Term("+", TermType.Operator, 2));
            tList.AddRange(tNper);
            tList.Add(new Term("^", TermType.Operator, 2));

            // Callers splice this preprocessed array into larger formulas, sometimes twice in one
            // formula.
            return Decision.Preprocessing(tList.ToArray(), ref store);
        }

        /// <summary>
        /// Calculate payment
        /// 
        ///          pv * (1+rate)^    nper   * rate
        /// pmt = -----------------------------------
        ///               (1+rate)^nper     -     1  
        /// 
        /// </summary>
        /// <param name="tRate"></param>
        /// <param name="tNper"></param>
        /// <param name="tPv"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public Term[] CalcPayment(Term[] tRate, Term[] tNper, Term[] tPv, Store store)
        {
            // The third argument is always the factor applied last.
            List<Term> tList = new List<Term>();
            Term[] tInterest = null;

            //Calculate interest
            tInterest = CalcInterest(tRate, tNper, store);

            //calculate annuity
            tList.AddRange(tInterest);
            tList.AddRange(tRate);
            tList.Add(new Term("*", TermType.Operator, 2));
            tList.AddRange(tInterest);
            tList.Add(new Term("1", TermType.Numeric, 0));
            tList.Add(new Term("-", TermType.Operator, 2));
            tList.Add(new Term("/", TermType.Operator, 2));
            tList.AddRange(tPv);
            tList.Add(new Term("*", TermType.Operator, 2));

            // As in CalcInterest, any change Preprocessing makes to store through ref stays local
            // to this call.
            return Decision.Preprocessing(tList.ToArray(), ref store);
        }

        #endregion
    }
}

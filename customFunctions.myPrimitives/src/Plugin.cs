/*
 * Types in this assembly become primitives when they expose a public field named either
 * TalviMexPrimitiveName or TalviMexFunctionName; Initialize gathers their TermInfos, and each call
 * goes to the static LowLevelEvaluation of the first type whose IsSupport accepts the root term.
 * Initialize must run first, because the arrays it fills back both the handled terms and the
 * dispatch.
 */
using System;
using System.Linq;
using System.Reflection;
using TalviMex.Math;
using TalviMex.Manager;

namespace customFunctions.myPrimitives
{
    /// <summary>
    /// Plug-in of the primitives: offers the TermInfos of each class that names a primitive
    /// (TalviMexPrimitiveName or TalviMexFunctionName) and hands each call to the class whose IsSupport takes it.
    /// </summary>
    public class Plugin : IPluginLowLevelEvaluation
    {
        Type[] primitives;
        TermInfo[] termInfos;
        AssemblyInfo[] dependences;

        public TermInfo[] TermsHandled { get { return termInfos; } }
        public AssemblyInfo[] Dependences { get { return dependences; } }

        public void Initialize()
        {
            dependences = new AssemblyInfo[] { new AssemblyInfo("TalviMex Studio", new Version(0, 95), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")) };
            primitives = GetType().Assembly.GetTypes().Where(t => t.GetField("TalviMexPrimitiveName") != null || t.GetField("TalviMexFunctionName") != null).ToArray();
            // Each matching method is invoked with no target and no arguments, so it must be
            // static, parameterless and return one TermInfo; a type with GetTermInfos and
            // GetTermInfos2 adds two entries.
            termInfos = primitives.SelectMany(t => t.GetMethods().Where(m => m.Name.StartsWith("GetTermInfos"))).Select(m => (TermInfo)m.Invoke(null, null)).ToArray();
        }

        public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            Type primitive = primitives.FirstOrDefault(t => (bool)t.GetMethod("IsSupport").Invoke(null, new object[] { root }));
            if (primitive == null)
                return false;
            object[] parameters = { root, args, context, result };
            try
            {
                // A type that accepts a term must declare LowLevelEvaluation with the parameters
                // (Term, Term[][], ref Store, ref Term[]).
                bool handled = (bool)primitive.GetMethod("LowLevelEvaluation").Invoke(null, parameters);
                // This publishes any Store or result array that the primitive replaced through its
                // ref parameters.
                context = (Store)parameters[2];
                result = (Term[])parameters[3];
                return handled;
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public void Dispose()
        {
        }
    }
}

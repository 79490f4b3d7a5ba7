// Reflection over the loaded plugins and mod stand-ins, which the example loads at run time and
// does not reference; shared by the scenarios.
using System;
using System.Linq;
using System.Reflection;

namespace Example.Scenarios
{
    internal static class Mods
    {
        /// <summary>A type from any loaded assembly, by full name.</summary>
        public static Type Type(string fullName) => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName, false)).First(t => t != null);

        /// <summary>Calls a method by name, whatever its access; what it throws comes out as is.</summary>
        public static object Call(object target, Type type, string method, params object[] args)
        {
            MethodInfo m = type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static object Call(object target, string type, string method, params object[] args) => Call(target, Type(type), method, args);

        /// <summary>What a call returned, as text, or the name of the exception that escaped it.</summary>
        public static string Try(Func<object> run)
        {
            try { return Convert.ToString(run()); }
            catch (Exception e) { return e.GetType().Name; }
        }
    }
}

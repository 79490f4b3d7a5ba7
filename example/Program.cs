// Starts the example: loads build/game (or the folder given) as BepInEx would, steps a few
// seconds of frames, then runs the game-side scenarios that call each patched target.
using System;
using System.Linq;
using System.Reflection;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            GameHost.Start(args.Length > 0 ? args[0] : GameHost.DefaultGameRoot());
            GameHost.Step(120);
            foreach (MethodInfo scenario in typeof(Program).Assembly.GetTypes().Where(t => t.Namespace == "Example.Scenarios")
                .OrderBy(t => t.Name).Select(t => t.GetMethod("Run", BindingFlags.Public | BindingFlags.Static)).Where(m => m != null))
            {
                Console.WriteLine("== " + scenario.DeclaringType.Name);
                try { scenario.Invoke(null, null); }
                catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); GameHost.Exceptions.Add(e.InnerException.ToString()); }
            }
            Console.WriteLine(GameHost.Exceptions.Count == 0 ? "Loaded without exceptions." : GameHost.Exceptions.Count + " exception(s) logged.");
            return GameHost.Exceptions.Count == 0 ? 0 : 1;
        }
    }
}

// The example host: does BepInEx's part and no more. It runs each preloader patcher's
// Initialize, loads every plugin DLL under BepInEx/plugins, adds each [BepInPlugin] class as a
// component of one manager GameObject (Awake) in dependency order, fills Chainloader.PluginInfos,
// and then steps engine frames (Start, coroutines, Update, LateUpdate). Tests load through it too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Static host state shared by every member: Start must run before Step, and Exceptions
    /// collects failures from patcher Initialize, plugin Awake, the engine's Error and Exception
    /// log entries and, through Program, the scenarios.
    /// </summary>
    public static class GameHost
    {
        private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        /// <summary>
        /// Start fills this with the patcher folder and then the plugin folder, and Resolve
        /// searches them in that order.
        /// </summary>
        private static readonly List<string> searchDirs = new List<string>();

        /// <summary>Exceptions the engine logged (from Awake, Start, Update or a coroutine).</summary>
        public static List<string> Exceptions { get; } = new List<string>();

        /// <summary>The repository's build/game folder, found by walking up from the running program.</summary>
        public static string DefaultGameRoot()
        {
            // Climbs parent folders from the program's own directory until one holds Pack.sln; at
            // the filesystem root Parent becomes null and the loop ends.
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Pack.sln"))) return Path.Combine(d.FullName, "build", "game");
            throw new DirectoryNotFoundException("build/game not found; build Pack.sln first.");
        }

        /// <summary>
        /// The order matters: Paths must point at the game root before the two folder properties
        /// are read, and Resolve must be hooked before any patcher or plugin DLL loads, so that
        /// their references to other DLLs in those folders can be found.
        /// </summary>
        public static void Start(string gameRoot)
        {
            Paths.SetGameRoot(Path.GetFullPath(gameRoot), AppContext.BaseDirectory);
            // Only Error and Exception entries count, and Program exits with 1 when this list is
            // not empty.
            Debug.Logged += (message, stack, type) => { if (type == LogType.Exception || type == LogType.Error) Exceptions.Add(message); };
            searchDirs.Add(Paths.PatcherPluginPath);
            searchDirs.Add(Paths.PluginPath);
            AssemblyLoadContext.Default.Resolving += Resolve;
            // Creating the plugin folder lets LoadPlugins enumerate it on a fresh game root
            // without a DirectoryNotFoundException; RunPatchers checks whether the patcher folder
            // exists instead.
            Directory.CreateDirectory(Paths.PluginPath);
            RunPatchers();
            LoadPlugins();
        }

        /// <summary>
        /// Runs when the default context cannot find a reference. It returns an already-loaded
        /// assembly with the same simple name, whatever its version. Otherwise it loads the first
        /// DLL of that name found recursively under the patcher folder, then the plugin folder.
        /// Returning null lets the load fail.
        /// </summary>
        private static Assembly Resolve(AssemblyLoadContext context, AssemblyName name)
        {
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            foreach (string dir in searchDirs.Where(Directory.Exists))
            {
                string file = Directory.GetFiles(dir, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                if (file != null) return context.LoadFromAssemblyPath(Path.GetFullPath(file));
            }
            return null;
        }

        /// <summary>
        /// If an assembly with the file's simple name is already loaded, that assembly is returned,
        /// so a DLL that is already referenced or appears twice on disk is not loaded into the
        /// default context a second time.
        /// </summary>
        private static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(file));
        }

        /// <summary>
        /// When some types cannot load, for example because a DLL they reference is absent, the
        /// types that did load are still returned and the rest of the assembly is not dropped.
        /// </summary>
        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>The preloader: each patcher class (TargetDLLs + Patch) gets Initialize called.</summary>
        private static void RunPatchers()
        {
            if (!Directory.Exists(Paths.PatcherPluginPath)) return;
            foreach (string file in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
            {
                // A type counts as a patcher when it has a public static TargetDLLs property and a
                // public static Patch method. Patch itself is not invoked here; only an optional
                // parameterless Initialize is called.
                Type[] patchers = TypesOf(Load(file)).Where(t => t.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static) != null
                    && t.GetMethod("Patch", BindingFlags.Public | BindingFlags.Static) != null).ToArray();
                foreach (Type patcher in patchers)
                {
                    log.LogInfo("Loaded patcher " + patcher.FullName);
                    // Reflection wraps Initialize's exception in a TargetInvocationException. The
                    // inner exception is logged and recorded, and the next patcher still runs.
                    try { patcher.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null); }
                    catch (TargetInvocationException e) { log.LogError("Patcher " + patcher.FullName + " failed: " + e.InnerException); Exceptions.Add(e.InnerException.ToString()); }
                }
            }
        }

        /// <summary>The chainloader: plugins sorted by GUID, then by their dependencies.</summary>
        private static void LoadPlugins()
        {
            Dictionary<string, Type> plugins = new Dictionary<string, Type>();
            // Ordinal path order makes the choice between duplicate GUIDs repeatable: the DLL
            // whose path sorts first wins.
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                // A DLL that is not a .NET assembly makes GetAssemblyName throw
                // BadImageFormatException, and that file is skipped.
                try { assembly = Load(file); }
                catch (BadImageFormatException) { continue; }
                foreach (Type type in TypesOf(assembly).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    // Concrete plugin types without BepInPlugin metadata get null here and are
                    // ignored.
                    BepInPlugin meta = MetadataHelper.GetMetadata(type);
                    if (meta == null) continue;
                    if (plugins.ContainsKey(meta.GUID)) { log.LogWarning("Skipping duplicate plugin " + meta.GUID + " in " + file); continue; }
                    plugins[meta.GUID] = type;
                }
            }

            // order receives GUIDs in load order. visiting marks each GUID already entered, so a
            // dependency cycle stops instead of recursing forever.
            List<string> order = new List<string>();
            HashSet<string> visiting = new HashSet<string>();
            // Depth-first: each dependency that is itself a found plugin is placed before the
            // plugin. With A depending on B, Visit(A) visits B first, giving [B, A]. In a cycle
            // A->B->A, B's call back to A returns at once, so B lands first and is later skipped
            // if that dependency is hard.
            void Visit(string guid)
            {
                if (order.Contains(guid) || !visiting.Add(guid)) return;
                foreach (BepInDependency dep in MetadataHelper.GetDependencies(plugins[guid]))
                    if (plugins.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                order.Add(guid);
            }
            // Plugins with no dependency link between them load in ordinal GUID order.
            foreach (string guid in plugins.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            // A single GameObject holds every plugin component and is published as
            // Chainloader.ManagerObject.
            GameObject manager = Chainloader.ManagerObject = new GameObject("BepInEx_Manager");
            foreach (string guid in order)
            {
                Type type = plugins[guid];
                BepInPlugin meta = MetadataHelper.GetMetadata(type);
                // Only hard dependencies are checked, and they are checked against PluginInfos,
                // not against the found plugins. A dependency that was skipped, or whose Awake
                // failed, therefore also counts as missing.
                string missing = MetadataHelper.GetDependencies(type)
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null) { log.LogError("Could not load [" + meta.Name + "] because it has a missing dependency: " + missing); continue; }
                // The entry is added before AddComponent, so the plugin's Awake already finds
                // itself in PluginInfos.
                PluginInfo info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location, Dependencies = MetadataHelper.GetDependencies(type).ToArray() };
                Chainloader.PluginInfos[guid] = info;
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                // AddComponent runs the plugin's Awake, so exceptions from its construction and
                // Awake arrive here.
                try { manager.AddComponent(type); }
                catch (Exception e)
                {
                    // Exceptions raised through reflection arrive wrapped, and the inner one is
                    // reported.
                    Exception inner = e is TargetInvocationException t ? t.InnerException : e;
                    // Removing the entry makes any later plugin that hard-depends on this one skip
                    // it as missing.
                    Chainloader.PluginInfos.Remove(guid);
                    log.LogError("Error loading [" + meta.Name + "]: " + inner);
                    Exceptions.Add(inner.ToString());
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Steps engine frames at 60 per second.</summary>
        public static void Step(int frames = 1) { EngineLoop.Step(frames, 1f / 60f); }
    }
}

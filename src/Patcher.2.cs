/*
 * Applies Harmony patches declared by GamePatchAttribute on static methods of this assembly. Per
 * feature name, it keeps how many patches went in and which required targets failed. ApplyAll
 * scans every loadable type, resolves each attribute's target by type name, method name and
 * optional argument type names, and attaches the method as prefix, postfix, transpiler or
 * finalizer. A feature counts as ready only when at least one of its patches went in and none of
 * its required ones failed. IsReady therefore has meaning only after ApplyAll, and Report logs the
 * outcome for a list of features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace VoidCrewFleet
{
    internal enum PatchKind
    {
        Postfix,
        Prefix,
        Transpiler,
        Finalizer
    }

    /// <summary>
    /// Allowed several times, so one method can hook more than one target.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class GamePatchAttribute : Attribute
    {
        public GamePatchAttribute(string feature, string type, string method, PatchKind kind)
        {
            Feature = feature;
            Type = type;
            Method = method;
            Kind = kind;
        }

        public string Feature { get; private set; }

        public string Type { get; private set; }

        public string Method { get; private set; }

        public PatchKind Kind { get; private set; }

        /// <summary>
        /// Full type names of the target's parameters, with a trailing &amp; marking a by-ref one.
        /// Null selects the method by name alone, or the only constructor for .ctor.
        /// </summary>
        public string[] Arguments { get; set; }

        /// <summary>
        /// A failing optional patch only causes a warning; it neither counts toward its feature nor
        /// blocks it.
        /// </summary>
        public bool Optional { get; set; }
    }

    internal static class Patcher
    {
        /// <summary>
        /// Per feature, the targets of required patches that failed; any entry turns the feature
        /// off.
        /// </summary>
        private static readonly Dictionary<string, List<string>> Missing = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, int> Applied = new Dictionary<string, int>();

        public static bool IsReady(string feature)
        {
            int n;
            return Applied.TryGetValue(feature, out n) && n > 0 && !Missing.ContainsKey(feature);
        }

        public static void ApplyAll(Harmony harmony)
        {
            Type[] types;
            try
            {
                types = typeof(Patcher).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                Log.Warn("Some of the plugin's types couldn't load (" + (e.LoaderExceptions.Length > 0 ? e.LoaderExceptions[0].Message : "unknown") + "); the features in them are off.");
                // Continues with the types that did load; null entries in e.Types mark the ones
                // that did not.
                types = Array.FindAll(e.Types, delegate (Type t) { return t != null; });
            }

            foreach (Type type in types)
            {
                // Only static methods declared on each type itself are read, of any visibility;
                // instance methods are never hooks.
                foreach (MethodInfo hook in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object[] attrs;
                    try
                    {
                        attrs = hook.GetCustomAttributes(typeof(GamePatchAttribute), false);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Could not read the patch list of " + type.Name + "." + hook.Name + ": " + e.Message);
                        continue;
                    }

                    // Each attribute is applied on its own, so one bad target does not stop the
                    // method's other patches.
                    foreach (GamePatchAttribute patch in attrs.Cast<GamePatchAttribute>())
                    {
                        Apply(harmony, patch, hook);
                    }
                }
            }
        }

        private static void Apply(Harmony harmony, GamePatchAttribute patch, MethodInfo hook)
        {
            string target = patch.Type + "." + patch.Method;
            try
            {
                Type type = AccessTools.TypeByName(patch.Type);
                if (type == null)
                {
                    // Thrown so that the catch below records the failure the same way as a Harmony
                    // error.
                    throw new MissingMemberException("type " + patch.Type + " not found");
                }

                MethodBase method;
                if (patch.Arguments != null)
                {
                    Type[] args = patch.Arguments.Select(ResolveArgument).ToArray();
                    method = patch.Method == ".ctor"
                        ? (MethodBase)AccessTools.Constructor(type, args)
                        : AccessTools.Method(type, patch.Method, args);
                }
                else
                {
                    method = patch.Method == ".ctor"
                        ? OnlyConstructor(type)
                        : AccessTools.Method(type, patch.Method);
                }

                if (method == null)
                {
                    throw new MissingMethodException(patch.Type, patch.Method);
                }

                HarmonyMethod replacement = new HarmonyMethod(hook);
                PatchProcessor processor = harmony.CreateProcessor(method);
                switch (patch.Kind)
                {
                    case PatchKind.Prefix: processor.AddPrefix(replacement); break;
                    case PatchKind.Postfix: processor.AddPostfix(replacement); break;
                    case PatchKind.Transpiler: processor.AddTranspiler(replacement); break;
                    // Finalizer is the only remaining PatchKind, so default covers it.
                    default: processor.AddFinalizer(replacement); break;
                }

                processor.Patch();

                // Counted only after Patch returns, so a target that fails while patching is
                // listed as missing instead.
                int n;
                Applied.TryGetValue(patch.Feature, out n);
                Applied[patch.Feature] = n + 1;
                Log.Verbose("Patched " + target + " (" + patch.Feature + ", " + hook.DeclaringType.Name + "." + hook.Name + ").");
            }
            catch (Exception e)
            {
                if (patch.Optional)
                {
                    Log.Warn("Optional patch " + target + " (" + patch.Feature + ") is not in; the game may have changed: " + e.Message);
                    return;
                }

                List<string> droppedPatches;
                if (!Missing.TryGetValue(patch.Feature, out droppedPatches))
                {
                    Missing[patch.Feature] = droppedPatches = new List<string>();
                }

                droppedPatches.Add(target);
                Log.Error("Could not patch " + target + " for " + patch.Feature + " (the game may have changed): " + e.Message);
            }
        }

        /// <summary>
        /// Used for .ctor without Arguments; zero or several declared instance constructors both
        /// throw, which leaves the choice to Arguments.
        /// </summary>
        private static MethodBase OnlyConstructor(Type type)
        {
            ConstructorInfo[] constructors = type.GetConstructors(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (constructors.Length != 1)
            {
                throw new AmbiguousMatchException(type.FullName + " has " + constructors.Length + " constructors; name the arguments of the one to patch");
            }

            return constructors[0];
        }

        private static Type ResolveArgument(string name)
        {
            // For example, System.Int32& resolves System.Int32 and returns its by-ref type, which
            // matches ref or out parameters.
            bool byRef = name.EndsWith("&", StringComparison.Ordinal);
            string plain = byRef ? name.Substring(0, name.Length - 1) : name;
            Type type = AccessTools.TypeByName(plain);
            if (type == null)
            {
                throw new MissingMemberException("parameter type " + plain + " not found");
            }

            return byRef ? type.MakeByRefType() : type;
        }

        public static void Report(IEnumerable<string> features)
        {
            foreach (string feature in features)
            {
                List<string> droppedPatches;
                // Missing is checked first, so a feature with some patches in and one failed is
                // still reported as off. A feature whose only patches were optional and all failed
                // has no entry at all and is reported as none found.
                if (Missing.TryGetValue(feature, out droppedPatches))
                {
                    Log.Error(feature + " is turned off; these game members could not be patched: " + string.Join("; ", droppedPatches.ToArray()) + ".");
                }
                else if (!Applied.ContainsKey(feature))
                {
                    Log.Error(feature + " is turned off; none of its patches were found.");
                }
                else
                {
                    Log.Info(feature + ": ready (" + Applied[feature] + " patches).");
                }
            }
        }
    }
}

/*
 * Finds every static method in the plugin assembly that is marked with GamePatchAttribute and
 * patches it onto the named game method through Harmony, keeping per-feature records of the
 * patches that went in, the required ones that failed and the optional ones that failed. A feature
 * with a failed required patch has every patch it did get taken out again once all patches have
 * been tried, so it works whole or not at all while other features are unaffected. Patches marked
 * AfterGameLoad wait in Later until ApplyLater runs, which repeats that withdrawal for features
 * that fail only then and reports them. ApplyAll must run first, since it stores the Harmony
 * instance that ApplyLater uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace VoidCrewFleet
{
    // One patch of a game method (or its coroutine or lambda) by a plugin method, for a feature.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class GamePatchAttribute : Attribute
    {
        /// <summary>
        /// AllowMultiple lets one hook method carry several of these, one for each game method or
        /// feature it patches; Type is found by name through AccessTools.TypeByName.
        /// </summary>
        public GamePatchAttribute(string feature, string type, string method, PatchKind kind)
        {
            Feature = feature;
            Type = type;
            Method = method;
            Kind = kind;
        }

        public string Feature { get; private set; }

        public string Type { get; private set; }

        /// <summary>
        /// ".ctor" selects a constructor; without Arguments, the type must then have exactly one
        /// instance constructor.
        /// </summary>
        public string Method { get; private set; }

        public PatchKind Kind { get; private set; }

        // Told apart by their arguments when the method has more than one.
        public string[] Arguments { get; set; }

        // A coroutine, which the compiler builds as a method of its own.
        public bool Coroutine { get; set; }

        // A lambda, numbered as the compiler numbers it in the method it is written in.
        public int Lambda { get; set; } = -1;

        // A game change not every version has; when it is missing the rest of the feature still works.
        public bool Optional { get; set; }

        // Applied only once the game has loaded.
        public bool AfterGameLoad { get; set; }
    }

    // Applies the plugin's game patches feature by feature, so the features whose game side is there work and only the rest is turned off.
    internal static class Patcher
    {
        // Members that could not be found on a game change, by feature.
        static readonly Dictionary<string, List<string>> Missing = new Dictionary<string, List<string>>();

        // How many patches each feature got.
        static readonly Dictionary<string, int> Applied = new Dictionary<string, int>();

        // Optional game changes that were missing, by feature, so the log says what the feature lost.
        static readonly Dictionary<string, List<string>> Degraded = new Dictionary<string, List<string>>();

        // One plugin method patched onto one game method.
        struct AppliedPatch
        {
            /// <summary>
            /// The method Harmony actually patched, which is the coroutine's MoveNext or the
            /// lambda's method when one of those was asked for, so unpatching reaches the same
            /// method.
            /// </summary>
            public MethodBase Target;
            public MethodInfo Hook;
            /// <summary>
            /// The game-side name used in log lines, such as "Hull.Update (lambda 2)".
            /// </summary>
            public string Label;
            /// <summary>
            /// Kept so that AppliedHooks can leave transpilers out.
            /// </summary>
            public PatchKind Kind;
        }

        // Whether each plugin method could be compiled, so it is prepared only once; null when it could.
        static readonly Dictionary<MethodInfo, Exception> Prepared = new Dictionary<MethodInfo, Exception>();

        // The patches each feature has, so they can be taken out again when the feature is turned off.
        static readonly Dictionary<string, List<AppliedPatch>> Patched = new Dictionary<string, List<AppliedPatch>>();

        // How many patches were taken out of each feature again.
        static readonly Dictionary<string, int> Withdrawn = new Dictionary<string, int>();

        // Patches set aside until the game has loaded.
        static readonly List<KeyValuePair<GamePatchAttribute, MethodInfo>> Later = new List<KeyValuePair<GamePatchAttribute, MethodInfo>>();

        /// <summary>
        /// Stopwatch ticks summed over first-time preparations only, since cached hooks return
        /// before the timer starts.
        /// </summary>
        static long _prepareTicks;

        /// <summary>
        /// Set by ApplyAll; ApplyLater does nothing while it is null.
        /// </summary>
        static Harmony _harmony;

        public static bool IsReady(string feature)
        {
            int count;
            // Ready needs at least one patch in and no failed required patch, so a feature with
            // only optional failures is ready. After Withdraw, the Missing entry keeps this false
            // whatever Applied holds.
            return Applied.TryGetValue(feature, out count) && count > 0 && !Missing.ContainsKey(feature);
        }

        // Whether the feature is ready and the named plugin method is one of its patches.
        public static bool HookIn(string feature, string hook)
        {
            if (!IsReady(feature)) return false;
            List<AppliedPatch> patches;
            if (!Patched.TryGetValue(feature, out patches)) return false;
            foreach (AppliedPatch applied in patches)
                if (applied.Hook.Name == hook) return true;
            return false;
        }

        public static Harmony Instance
        {
            get { return _harmony; }
        }

        public static List<MethodInfo> AppliedHooks()
        {
            // Leaves out transpilers and removes repeats where one hook patches several targets;
            // patches that Withdraw could not take out are still listed because they stay
            // recorded.
            return Patched.Values.SelectMany(list => list).Where(p => p.Kind != PatchKind.Transpiler).Select(p => p.Hook).Distinct().ToList();
        }

        public static void ApplyAll(Harmony harmony)
        {
            // Stored before any patching so that ApplyLater reuses the same Harmony instance.
            _harmony = harmony;
            Type[] types;
            try
            {
                types = typeof(Patcher).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                Log.Warn("Some of the plugin's types couldn't load (" + (e.LoaderExceptions.Length != 0 ? e.LoaderExceptions[0].Message : "unknown") + "); the features in them are off.");
                // Types that failed to load appear as null in e.Types; the loaded types are still
                // scanned, so only the features whose hooks sit in failed types get no Applied
                // entry.
                types = Array.FindAll(e.Types, t => t != null);
            }

            // Every patch is tried before any feature is withdrawn, because a feature's hooks may
            // sit in several classes met in any order; withdrawing during the scan would let that
            // feature's later patches still go in.
            foreach (Type type in types)
            {
                // Only static methods declared on each type itself are read as hooks; nested types
                // are covered because GetTypes lists them too.
                foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object[] found;
                    try
                    {
                        found = method.GetCustomAttributes(typeof(GamePatchAttribute), false);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Could not read the patch list of " + type.Name + "." + method.Name + ": " + e.Message);
                        // Skips only this method, and its features are not marked Missing because
                        // of it.
                        continue;
                    }
                    foreach (GamePatchAttribute patch in found.Cast<GamePatchAttribute>())
                    {
                        // Deferred patches are only queued here; nothing about them is checked
                        // until ApplyLater.
                        if (patch.AfterGameLoad)
                            Later.Add(new KeyValuePair<GamePatchAttribute, MethodInfo>(patch, method));
                        else
                            Apply(harmony, patch, method);
                    }
                }
            }

            // A feature that could not be patched whole has its other patches taken out again.
            foreach (string feature in Missing.Keys.ToList())
                Withdraw(harmony, feature);
            // Counts the distinct declaring types of every hook that went through Prepare, failed
            // or not; Prepared.Count likewise includes the hooks whose preparation failed.
            int classes = Prepared.Keys.Select(hook => hook.DeclaringType).Distinct().Count();
            // With a Stopwatch frequency of 10,000,000 and 2,500,000 ticks summed, this logs 250
            // ms.
            Log.Info("Set up " + classes + " patch classes and compiled their " + Prepared.Count + " patch methods before patching, in " + (_prepareTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("0") + " ms.");
        }

        // The patches set aside until the game has loaded, now that it has.
        public static void ApplyLater()
        {
            // Later is cleared at the end, so a second call returns here.
            if (_harmony == null || Later.Count == 0) return;
            // A snapshot of the features already off, so that only the features failing during
            // this call are withdrawn and reported below.
            HashSet<string> offBefore = new HashSet<string>(Missing.Keys);
            foreach (KeyValuePair<GamePatchAttribute, MethodInfo> deferred in Later)
            {
                GamePatchAttribute patch = deferred.Key;
                // Checked for each entry, so once one deferred patch of a feature fails, that
                // feature's remaining deferred patches in this loop are skipped and a withdrawn
                // feature gets no new patches.
                if (Missing.ContainsKey(patch.Feature))
                    Log.Verbose("Did not patch " + patch.Type + "." + patch.Method + " (" + patch.Feature + "): the feature is off.");
                else
                    Apply(_harmony, patch, deferred.Value);
            }
            Later.Clear();

            // Features that only now could not be patched whole are taken out again and reported.
            List<string> withdrawnNow = Missing.Keys.Where(feature => !offBefore.Contains(feature)).ToList();
            foreach (string feature in withdrawnNow)
                Withdraw(_harmony, feature);
            // Reports only the features that went off during this call.
            Report(withdrawnNow);
        }

        static void Apply(Harmony harmony, GamePatchAttribute patch, MethodInfo hook)
        {
            // Type "Hull", Method "Update" and Lambda 2 give "Hull.Update (lambda 2)"; Coroutine
            // takes precedence over Lambda.
            string label = patch.Type + "." + patch.Method + (patch.Coroutine ? " (coroutine)" : patch.Lambda >= 0 ? " (lambda " + patch.Lambda + ")" : "");
            try
            {
                Type type = AccessTools.TypeByName(patch.Type);
                // Every failure is thrown so that the single catch below chooses between optional
                // and required handling.
                if (type == null) throw new MissingMemberException("type " + patch.Type + " not found");

                MethodBase original;
                if (patch.Arguments != null)
                {
                    // Each argument name goes through ResolveArgument, so a by-ref parameter is
                    // written with a trailing "&".
                    Type[] arguments = patch.Arguments.Select(ResolveArgument).ToArray();
                    original = patch.Method == ".ctor" ? (MethodBase)AccessTools.Constructor(type, arguments) : AccessTools.Method(type, patch.Method, arguments);
                }
                else
                    original = patch.Method == ".ctor" ? OnlyConstructor(type) : AccessTools.Method(type, patch.Method);
                if (original == null) throw new MissingMethodException(patch.Type, patch.Method);

                // Both cases start from the method found above, so Method names the outer game
                // method.
                if (patch.Coroutine)
                    original = CoroutineBody(original);
                else if (patch.Lambda >= 0)
                    original = LambdaIn(original.DeclaringType, patch.Method, patch.Lambda);

                // Runs before CreateProcessor, so a hook that can't be compiled throws here and
                // the game method is never patched with it.
                Prepare(hook);
                PatchProcessor processor = harmony.CreateProcessor(original);
                HarmonyMethod method = new HarmonyMethod(hook);
                switch (patch.Kind)
                {
                    case PatchKind.Prefix:
                        processor.AddPrefix(method);
                        break;
                    case PatchKind.Postfix:
                        processor.AddPostfix(method);
                        break;
                    case PatchKind.Transpiler:
                        processor.AddTranspiler(method);
                        break;
                    // Any kind other than Prefix, Postfix or Transpiler becomes a finalizer.
                    default:
                        processor.AddFinalizer(method);
                        break;
                }
                processor.Patch();
                // Counts and records change only after Patch returns, so a failed Patch leaves its
                // trace only in Missing or Degraded.
                int count;
                Applied.TryGetValue(patch.Feature, out count);
                Applied[patch.Feature] = count + 1;
                List<AppliedPatch> list;
                if (!Patched.TryGetValue(patch.Feature, out list)) Patched[patch.Feature] = list = new List<AppliedPatch>();
                // Target and hook are kept so that Withdraw can take out exactly this hook later.
                list.Add(new AppliedPatch { Target = original, Hook = hook, Label = label, Kind = patch.Kind });
                Log.Verbose("Patched " + label + " (" + patch.Feature + ", " + hook.DeclaringType.Name + "." + hook.Name + ").");
            }
            catch (Exception e)
            {
                if (patch.Optional)
                {
                    // The feature stays ready; the warning is logged on every failure, while
                    // AddDegraded keeps each part only once.
                    Log.Warn("Optional patch " + label + " (" + patch.Feature + ") is not in; the game may have changed: " + e.Message);
                    AddDegraded(patch.Feature, label + " (not patched)");
                }
                else
                {
                    List<string> missing;
                    // The presence of this entry alone turns the feature off in IsReady and marks
                    // it for Withdraw.
                    if (!Missing.TryGetValue(patch.Feature, out missing)) Missing[patch.Feature] = missing = new List<string>();
                    missing.Add(label);
                    Log.Error("Could not patch " + label + " for " + patch.Feature + " (the game may have changed): " + e.Message);
                }
            }
        }

        static void Prepare(MethodInfo hook)
        {
            Exception outcome;
            // The first call records null on success, or the wrapped exception on failure; later
            // calls rethrow that same exception without compiling again, so a bad hook shared by
            // two features fails both.
            if (!Prepared.TryGetValue(hook, out outcome))
            {
                long start = System.Diagnostics.Stopwatch.GetTimestamp();
                try
                {
                    // Open generic hooks are not compiled here, and they are recorded as prepared.
                    if (!hook.ContainsGenericParameters)
                    {
                        // Running the static constructor first makes a failing type initializer
                        // surface here, at patch time, under this feature.
                        RuntimeHelpers.RunClassConstructor(hook.DeclaringType.TypeHandle);
                        RuntimeHelpers.PrepareMethod(hook.MethodHandle);
                        // PrepareMethod compiles the method, and reading the function pointer also
                        // requests its native entry point.
                        hook.MethodHandle.GetFunctionPointer();
                    }
                }
                catch (Exception e)
                {
                    // A TypeInitializationException wrapping a NullReferenceException reads
                    // "NullReferenceException: ..." in the message.
                    outcome = new InvalidOperationException("its patch method " + hook.DeclaringType.Name + "." + hook.Name + " can't be compiled (" + Innermost(e) + ")", e);
                }
                _prepareTicks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
                Prepared[hook] = outcome;
            }
            if (outcome != null) throw outcome;
        }

        static string Innermost(Exception e)
        {
            while ((e is TypeInitializationException || e is TargetInvocationException) && e.InnerException != null) e = e.InnerException;
            // Unwraps only type-initializer and invocation wrappers, stopping at any other
            // exception or at one without an inner exception.
            return e.GetType().Name + ": " + e.Message;
        }

        // The code of a game method that is a coroutine, which is the method's iterator class's MoveNext.
        static MethodBase CoroutineBody(MethodBase method)
        {
            object[] attributes = method.GetCustomAttributes(typeof(IteratorStateMachineAttribute), false);
            // Needs exactly one IteratorStateMachineAttribute, and its state-machine type must be
            // nested in the method's own type; otherwise the patch fails as no longer a coroutine.
            Type machine = attributes.Length == 1 ? ((IteratorStateMachineAttribute)attributes[0]).StateMachineType : null;
            MethodInfo body = machine != null && machine.DeclaringType == method.DeclaringType ? AccessTools.Method(machine, "MoveNext") : null;
            if (body == null) throw new MissingMethodException(method.DeclaringType.FullName + "." + method.Name + " is no longer a coroutine");
            return body;
        }

        // The compiled method of a lambda written in a game method, found by its number.
        static MethodBase LambdaIn(Type type, string method, int number)
        {
            // For method "Update", the candidates are the methods whose names start with
            // "<Update>b__".
            string prefix = "<" + method + ">b__";
            List<MethodInfo> found = new List<MethodInfo>();
            List<Type> scope = new List<Type> { type };
            // Searches only one level of nested types below the declaring type.
            scope.AddRange(type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic));
            foreach (Type scope2 in scope)
                foreach (MethodInfo candidate in scope2.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    if (candidate.Name.StartsWith(prefix, StringComparison.Ordinal) && LambdaNumber(candidate.Name.Substring(prefix.Length)) == number)
                        found.Add(candidate);

            // A number must be unique across the type and its nested types: "6_0" in one nested
            // type and "3_0" in another both give 0 and raise AmbiguousMatchException.
            if (found.Count == 1) return found[0];
            if (found.Count == 0)
                throw new MissingMethodException(type.FullName + "." + method + " has no lambda " + number);
            throw new AmbiguousMatchException(type.FullName + "." + method + " has " + found.Count + " lambdas numbered " + number);
        }

        // The number after the last underscore of a lambda's name (`6_0` is 0), or the whole suffix when it has none (`6` is 6).
        static int LambdaNumber(string suffix)
        {
            int weave = suffix.LastIndexOf('_');
            int number;
            // "6_0" has its last underscore at index 1, so "0" is parsed and gives 0; "6" gives 6;
            // a suffix that doesn't parse gives -1, which never matches because LambdaIn is
            // reached only with Lambda of 0 or more.
            return int.TryParse(weave >= 0 ? suffix.Substring(weave + 1) : suffix, out number) ? number : -1;
        }

        // An optional change the game no longer has, told to the log once and noted as a part the feature lacks.
        public static void NothingReplaced(string feature, MethodBase original, string what)
        {
            string where = original.DeclaringType != null ? original.DeclaringType.FullName + "." + original.Name : original.Name;
            // Warns only the first time a given feature, location and wording are seen, because
            // AddDegraded returns false for a repeat.
            if (AddDegraded(feature, where + " (no longer " + what + ")"))
                Log.Warn(feature + ": " + where + " no longer " + what + "; that part is left as the game has it. The game may have changed.");
        }

        // A part the feature gives up, once; telling whether it was new.
        static bool AddDegraded(string feature, string part)
        {
            List<string> parts;
            if (!Degraded.TryGetValue(feature, out parts)) Degraded[feature] = parts = new List<string>();
            // Repeats are found by exact text; parts are never removed, so Report keeps listing
            // them.
            if (parts.Contains(part)) return false;
            parts.Add(part);
            return true;
        }

        // Takes a feature's patches out of its methods again, with those of every other feature left there.
        // A patch that can't come out stays recorded, still acts, and says so.
        static void Withdraw(Harmony harmony, string feature)
        {
            List<AppliedPatch> patches;
            // A feature with nothing recorded is left alone.
            if (!Patched.TryGetValue(feature, out patches) || patches.Count == 0) return;
            List<AppliedPatch> kept = new List<AppliedPatch>();
            foreach (AppliedPatch applied in patches)
            {
                try
                {
                    // Removes only this hook from the target, so other features' patches on the
                    // same game method stay.
                    harmony.CreateProcessor(applied.Target).Unpatch(applied.Hook);
                    Log.Verbose("Took out " + applied.Label + " (" + feature + ", " + applied.Hook.DeclaringType.Name + "." + applied.Hook.Name + "): the feature is off.");
                }
                catch (Exception e)
                {
                    kept.Add(applied);
                    Log.Error("Could not take out " + applied.Label + " for " + feature + ", which is off, so that part of it may still act: " + e.Message);
                }
            }
            // With 3 patches of which 1 can't be unpatched, Withdrawn becomes 2 and Applied 1;
            // Applied then counts only the patches still in, which Report reads as the ones that
            // could not be taken out.
            Withdrawn[feature] = patches.Count - kept.Count;
            Applied[feature] = kept.Count;
            Patched[feature] = kept;
        }

        static MethodBase OnlyConstructor(Type type)
        {
            ConstructorInfo[] constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            // Only declared instance constructors count, not the static one; two overloads throw,
            // asking for Arguments.
            if (constructors.Length != 1) throw new AmbiguousMatchException(type.FullName + " has " + constructors.Length + " constructors; name the arguments of the one to patch");
            return constructors[0];
        }

        static Type ResolveArgument(string name)
        {
            bool byRef = name.EndsWith("&", StringComparison.Ordinal);
            string type = byRef ? name.Substring(0, name.Length - 1) : name;
            Type resolved = AccessTools.TypeByName(type);
            if (resolved == null) throw new MissingMemberException("parameter type " + type + " not found");
            // "System.Int32&" resolves "System.Int32" and returns its by-ref type; an unknown name
            // throws, and Apply turns that into a failed patch.
            return byRef ? resolved.MakeByRefType() : resolved;
        }

        public static void Report(IEnumerable<string> features)
        {
            // Each feature falls into one of three cases, tested in this order: off with missing
            // members named, off with no record at all, or ready, with a warning when optional
            // parts are lacking.
            foreach (string feature in features)
            {
                List<string> missing;
                if (Missing.TryGetValue(feature, out missing))
                {
                    int withdrawn;
                    // When every required patch failed, the feature has no Withdrawn or Applied
                    // entry, so both read 0 and the tail stays empty.
                    Withdrawn.TryGetValue(feature, out withdrawn);
                    int untaken;
                    Applied.TryGetValue(feature, out untaken);
                    // Withdrawn 2 and untaken 1 give " Its other 2 patches were taken out again. 1
                    // patch could not be taken out, so parts of it may still act."
                    string tail = withdrawn > 0 ? " Its other " + withdrawn + (withdrawn == 1 ? " patch was" : " patches were") + " taken out again." : "";
                    if (untaken > 0)
                        tail += " " + untaken + (untaken == 1 ? " patch" : " patches") + " could not be taken out, so parts of it may still act.";
                    Log.Error(feature + " is turned off; these game members could not be patched: " + string.Join("; ", missing.ToArray()) + "." + tail);
                }
                else if (!Applied.ContainsKey(feature))
                    Log.Error(feature + " is turned off; none of its patches were found.");
                else
                {
                    List<string> parts;
                    // Applied is at least 1 here, since an entry is created only by a successful
                    // patch and is lowered only by Withdraw, which needs a Missing entry.
                    if (Degraded.TryGetValue(feature, out parts) && parts.Count > 0)
                        Log.Warn(feature + ": ready (" + Applied[feature] + " patches), but without " + parts.Count + (parts.Count == 1 ? " part" : " parts") + " the game may have changed (left as the game has " + (parts.Count == 1 ? "it" : "them") + "): " + string.Join("; ", parts.ToArray()) + ".");
                    else
                        Log.Info(feature + ": ready (" + Applied[feature] + " patches).");
                }
            }
        }
    }
}

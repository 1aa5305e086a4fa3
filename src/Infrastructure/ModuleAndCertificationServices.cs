/*
 * Supplies the startup plumbing for patch modules: BuildFingerprint identifies the loaded game
 * assembly by MVID and SHA-256, and LifecycleRegistry collects cleanup actions to run in reverse
 * on disposal. PatchCatalog.Discover reflects over an assembly and constructs each concrete
 * IPatchModule. Each module fills a fresh PatchModuleContext with factories keyed by PatchId, and
 * Discover merges them into one table, recording failures instead of throwing. It then yields one
 * PatchRegistration per PatchId value, pairing the config's enabled flag with the factory, if any.
 * PatchDefinition holds the factories a patch needs and infers its CompatibilityLevel, which
 * PatchCompatibilityPolicy can raise for listed ids.
 */
using BepInEx.Logging;
using HarmonyLib;
using OptimizerConfig = PeakSafeOptimizer.Config.OptimizerConfig;
using PatchId = PeakSafeOptimizer.Config.PatchId;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace PeakSafeOptimizer.Infrastructure
{
    public sealed class BuildFingerprint
    {
        /// <summary>
        /// Reference value for IsCurrent; any manifest module whose ModuleVersionId differs from it
        /// makes IsCurrent false.
        /// </summary>
        public static readonly Guid CurrentAssemblyCSharpMvid =
            new Guid("b5521262-0ce1-4a6c-a2bb-f18e027e413e");

        private BuildFingerprint(Guid actualMvid, string sha256)
        {
            ActualMvid = actualMvid;
            Sha256 = sha256;
        }

        public Guid ActualMvid { get; }
        public string Sha256 { get; }
        public bool IsCurrent => ActualMvid == CurrentAssemblyCSharpMvid;

        /// <summary>
        /// Takes the MVID from the manifest module of the assembly that defines CharacterData and
        /// hashes that assembly's file on disk. A failure to open or hash the file does not abort
        /// capture: Sha256 then holds "unavailable:" plus the exception type name, e.g.
        /// "unavailable:FileNotFoundException", and the MVID is still reported.
        /// </summary>
        public static BuildFingerprint Capture()
        {
            Assembly assembly = typeof(CharacterData).Assembly;
            string sha256 = "unavailable";
            try
            {
                // BitConverter yields dash-separated uppercase pairs such as "AB-01"; removing
                // dashes and lowering gives "ab01", so a SHA-256 digest becomes 64 lowercase hex
                // characters.
                using (FileStream stream = File.OpenRead(assembly.Location))
                using (SHA256 digest = SHA256.Create())
                    sha256 = BitConverter.ToString(digest.ComputeHash(stream))
                        .Replace("-", string.Empty).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                sha256 = "unavailable:" + ex.GetType().Name;
            }
            return new BuildFingerprint(assembly.ManifestModule.ModuleVersionId, sha256);
        }

        /// <summary>
        /// Puts the actual and expected MVIDs side by side so a mismatch is readable from one log
        /// line.
        /// </summary>
        public string ToDiagnosticString()
        {
            return string.Format(
                "Assembly-CSharp fingerprint: MVID={0}, expected={1}, current={2}, SHA256={3}",
                ActualMvid, CurrentAssemblyCSharpMvid, IsCurrent, Sha256);
        }
    }

    /// <summary>
    /// Collects cleanup actions and runs them, newest first, when disposed.
    /// </summary>
    public sealed class LifecycleRegistry : IDisposable
    {
        private readonly ManualLogSource _log;
        private readonly List<Action> _cleanup = new List<Action>();
        public LifecycleRegistry(ManualLogSource log) { _log = log; }
        public void Register(Action cleanup)
        {
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            _cleanup.Add(cleanup);
        }
        public void Dispose()
        {
            // Walking backwards tears down later registrations before earlier ones. Each action is
            // isolated: an exception is logged when a log was given, and the remaining actions
            // still run.
            for (int index = _cleanup.Count - 1; index >= 0; index--)
            {
                try { _cleanup[index](); }
                catch (Exception ex) { _log?.LogError(string.Format("Lifecycle cleanup failed safely: {0}", ex)); }
            }
            // After clearing, a second Dispose runs nothing; actions registered later wait for the
            // next Dispose.
            _cleanup.Clear();
        }
    }

    /// <summary>
    /// Per-module scratch table; Discover creates a fresh one for each module so that module's
    /// entries can be checked for clashes before any are merged.
    /// </summary>
    public sealed class PatchModuleContext
    {
        private readonly Dictionary<PatchId, Func<PatchDefinition>> _factories =
            new Dictionary<PatchId, Func<PatchDefinition>>();
        internal IReadOnlyDictionary<PatchId, Func<PatchDefinition>> Factories => _factories;
        public void Register(PatchId id, Func<PatchDefinition> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            // A module registering the same id twice throws here; Discover catches that as a
            // registration failure and drops the whole module.
            if (_factories.ContainsKey(id))
                throw new InvalidOperationException(string.Format("Module registered {0} more than once.", id));
            _factories.Add(id, factory);
        }
    }

    /// <summary>
    /// Factory is null when no discovered module registered the id, so Enabled alone does not mean
    /// the patch can be built.
    /// </summary>
    public sealed class PatchRegistration
    {
        internal PatchRegistration(PatchId id, bool enabled, Func<PatchDefinition> factory)
        {
            Id = id;
            Enabled = enabled;
            Factory = factory;
        }
        public PatchId Id { get; }
        public bool Enabled { get; }
        internal Func<PatchDefinition> Factory { get; }
    }

    public sealed class ModuleDiscoveryFailure
    {
        internal ModuleDiscoveryFailure(string module, string reason)
        {
            Module = module;
            Reason = reason;
        }
        public string Module { get; }
        public string Reason { get; }
    }

    public sealed class PatchCatalogSnapshot
    {
        internal PatchCatalogSnapshot(IReadOnlyList<PatchRegistration> registrations,
            IReadOnlyList<ModuleDiscoveryFailure> failures)
        {
            Registrations = registrations;
            Failures = failures;
        }
        public IReadOnlyList<PatchRegistration> Registrations { get; }
        public IReadOnlyList<ModuleDiscoveryFailure> Failures { get; }
    }

    public static class PatchCatalog
    {
        /// <summary>
        /// Null assembly, config or lifecycle throw immediately. The log may be null; failures are
        /// then only collected in the returned snapshot.
        /// </summary>
        public static PatchCatalogSnapshot Discover(Assembly assembly, OptimizerConfig config,
            LifecycleRegistry lifecycle, ManualLogSource log)
        {
            if (assembly == null) throw new ArgumentNullException("assembly");
            if (config == null) throw new ArgumentNullException("config");
            if (lifecycle == null) throw new ArgumentNullException("lifecycle");
            Dictionary<PatchId, Func<PatchDefinition>> factories =
                new Dictionary<PatchId, Func<PatchDefinition>>();
            List<ModuleDiscoveryFailure> failures = new List<ModuleDiscoveryFailure>();
            IEnumerable<Type> types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the ones that did load are still scanned, and each
                // loader exception becomes its own failure entry.
                types = ex.Types.Where(type => type != null);
                foreach (Exception loader in ex.LoaderExceptions ?? Array.Empty<Exception>())
                    AddFailure(failures, log, "assembly type discovery", loader);
            }
            catch (Exception ex)
            {
                AddFailure(failures, log, "assembly type discovery", ex);
                // With no types, the snapshot still lists every PatchId, but none has a factory.
                types = Array.Empty<Type>();
            }
            // Only concrete IPatchModule types are considered, in ordinal FullName order. So when
            // two modules claim the same PatchId, the one whose name sorts first wins on every
            // run.
            foreach (Type type in types.Where(type =>
                typeof(IPatchModule).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface)
                .OrderBy(type => type.FullName, StringComparer.Ordinal))
            {
                string moduleName = type.FullName ?? type.Name;
                IPatchModule module;
                // The true argument allows a non-public parameterless constructor. A throwing
                // constructor surfaces as TargetInvocationException, which Unwrap strips so the
                // recorded type is the real cause.
                try { module = (IPatchModule)Activator.CreateInstance(type, true); }
                catch (Exception ex) { AddFailure(failures, log, moduleName + " construction", Unwrap(ex)); continue; }
                PatchModuleContext context = new PatchModuleContext();
                try { module.Register(context); }
                catch (Exception ex) { AddFailure(failures, log, moduleName + " registration", Unwrap(ex)); continue; }
                // A module is merged all or nothing: if any of its ids is already taken, none of
                // its factories are added. For example, a module offering A and B, where A already
                // exists, contributes neither.
                PatchId? duplicate = null;
                foreach (PatchId id in context.Factories.Keys.Where(factories.ContainsKey))
                { duplicate = id; break; }
                if (duplicate.HasValue)
                {
                    AddFailure(failures, log, moduleName + " registration",
                        new InvalidOperationException(string.Format(
                            "PatchId {0} was already registered by another module.", duplicate.Value)));
                    continue;
                }
                foreach (KeyValuePair<PatchId, Func<PatchDefinition>> entry in context.Factories)
                    factories.Add(entry.Key, entry.Value);
            }
            List<PatchRegistration> registrations = new List<PatchRegistration>();
            // Registrations follow the PatchId enum rather than the discovered modules, so each
            // defined id appears once with its config flag. TryGetValue leaves factory null for
            // ids no module supplied.
            foreach (PatchId id in Enum.GetValues(typeof(PatchId)))
            {
                Func<PatchDefinition> factory;
                factories.TryGetValue(id, out factory);
                registrations.Add(new PatchRegistration(id, config.IsEnabled(id), factory));
            }
            return new PatchCatalogSnapshot(registrations, failures);
        }

        /// <summary>
        /// Strips a single TargetInvocationException layer; other exceptions, or one with no inner
        /// exception, pass through unchanged.
        /// </summary>
        private static Exception Unwrap(Exception ex)
        {
            TargetInvocationException target = ex as TargetInvocationException;
            return target == null || target.InnerException == null ? ex : target.InnerException;
        }
        private static void AddFailure(List<ModuleDiscoveryFailure> failures, ManualLogSource log,
            string module, Exception ex)
        {
            // Only the exception type and message are kept, so stack traces reach neither the
            // snapshot nor the log.
            string message = ex.GetType().Name + ": " + ex.Message;
            failures.Add(new ModuleDiscoveryFailure(module, message));
            log?.LogError("Patch module failure isolated: " + module + ": " + message);
        }
    }

    internal static class PatchCompatibilityPolicy
    {
        /// <summary>
        /// Ids whose compatibility level is forced up to at least StrictIl regardless of what their
        /// definition implies.
        /// </summary>
        static readonly HashSet<PatchId> NetworkFacing = new HashSet<PatchId>
        { PatchId.HeatEmissionScan, PatchId.WeightRefreshCoalescing };

        internal static CompatibilityLevel Escalate(PatchId id, CompatibilityLevel inferred)
        {
            // Levels comparing below StrictIl are raised for listed ids; levels at or above it,
            // and all other ids, pass through unchanged.
            if (NetworkFacing.Contains(id) && inferred < CompatibilityLevel.StrictIl)
                return CompatibilityLevel.StrictIl;
            return inferred;
        }
    }

    /// <summary>
    /// Describes one patch: ResolveTarget locates the method to patch, and the optional Harmony
    /// factories supply prefix, postfix, transpiler and finalizer.
    /// </summary>
    public sealed class PatchDefinition
    {
        /// <summary>
        /// Infers compatibility from the arguments and also forwards requireCurrentMvid as
        /// RequiresCertifiedBuild.
        /// </summary>
        public PatchDefinition(
            PatchId id,
            Action initialize,
            Func<MethodBase> resolveTarget,
            Func<HarmonyMethod> prefix = null,
            Func<HarmonyMethod> postfix = null,
            Func<HarmonyMethod> transpiler = null,
            Func<HarmonyMethod> finalizer = null,
            bool requireCurrentMvid = false,
            Action reset = null)
            : this(id, initialize, resolveTarget,
                InferCompatibility(id, transpiler, requireCurrentMvid),
                prefix, postfix, transpiler, finalizer, reset,
                requireCurrentMvid)
        { }

        public PatchDefinition(
            PatchId id,
            Action initialize,
            Func<MethodBase> resolveTarget,
            CompatibilityLevel compatibility,
            Func<HarmonyMethod> prefix = null,
            Func<HarmonyMethod> postfix = null,
            Func<HarmonyMethod> transpiler = null,
            Func<HarmonyMethod> finalizer = null,
            Action reset = null,
            bool requiresCertifiedBuild = false)
        {
            Id = id;
            // Initialize falls back to a no-op so callers can invoke it without a null check,
            // whereas a null ResolveTarget throws and Reset may stay null.
            Initialize = initialize ?? (() => { });
            ResolveTarget = resolveTarget ?? throw new ArgumentNullException(nameof(resolveTarget));
            Prefix = prefix;
            Postfix = postfix;
            Transpiler = transpiler;
            Finalizer = finalizer;
            Compatibility = compatibility;
            Reset = reset;
            RequiresCertifiedBuild = requiresCertifiedBuild;
        }

        public PatchId Id { get; }
        public Action Initialize { get; }
        public Func<MethodBase> ResolveTarget { get; }
        public Func<HarmonyMethod> Prefix { get; }
        public Func<HarmonyMethod> Postfix { get; }
        public Func<HarmonyMethod> Transpiler { get; }
        public Func<HarmonyMethod> Finalizer { get; }
        public CompatibilityLevel Compatibility { get; }
        public bool RequiresCertifiedBuild { get; }
        public Action Reset { get; }

        static CompatibilityLevel InferCompatibility(
            PatchId id,
            Func<HarmonyMethod> transpiler,
            bool requireCurrentMvid)
        {
            // A transpiler gives StrictIl; no transpiler with requireCurrentMvid gives MvidOnly;
            // neither gives Universal. For HeatEmissionScan, a Universal result is then escalated
            // to StrictIl.
            CompatibilityLevel inferred = transpiler != null
                ? CompatibilityLevel.StrictIl
                : requireCurrentMvid ? CompatibilityLevel.MvidOnly : CompatibilityLevel.Universal;
            return PatchCompatibilityPolicy.Escalate(id, inferred);
        }
    }
}

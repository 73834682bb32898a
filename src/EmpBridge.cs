/*
 * Finds a handler type in a separately loaded pulse assembly by reflection and polls its static
 * Instance and IsEMPed() on a throttled schedule, so IsEmped follows the handler's state. Failed
 * probes push the next probe back further each time, report through Diagnostics up to a cap, and a
 * later success reports recovery. EmpGuard patches the handler's ForPlayerNavMarker(bool) so that
 * a nesting depth is positive while it runs. During that time a prefix on
 * PlaceNavMarkerOnGO.SetMarkerVisible drops hide calls for markers that Plugin reports as
 * registered teammates.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace SelroTra.HelldiversTag;

internal static class EmpBridge
{
    internal const string AssemblyName = "Inas07.EOSExt.EMP";
    internal const string HandlerTypeName = "EOSExt.EMP.Impl.Handlers.EMPPlayerHudHandler";

    /// <summary>
    /// Minimum spacing between probes, and also the step of the failure backoff.
    /// </summary>
    private const float ProbeIntervalSeconds = 0.25f;
    /// <summary>
    /// Number of failure messages reported before they go quiet; only a recovery, or a probe that
    /// finds no handler instance, sets the count back to zero.
    /// </summary>
    private const int MaxReportedFailures = 3;

    private static PropertyInfo? _instanceProperty;
    private static MethodInfo? _isEmpedMethod;
    private static object? _instance;
    /// <summary>
    /// Earliest time of the next probe; negative infinity makes the next poll probe at once.
    /// </summary>
    private static float _nextProbeAt = float.NegativeInfinity;
    private static int _failures;
    /// <summary>
    /// Reset leaves this set, so the bind message is reported at most once.
    /// </summary>
    private static bool _reportedBind;
    private static int _reportedFailures;

    internal static Action<string>? Diagnostics;
    internal static bool Bound => _instanceProperty != null && _isEmpedMethod != null;
    internal static bool HasInstance => _instance != null;
    internal static bool IsEmped { get; private set; }
    internal static int Failures => _failures;

    /// <summary>
    /// Clears the binding and probe state but keeps the report counters, so messages already spent
    /// stay spent.
    /// </summary>
    internal static void Reset()
    {
        _instanceProperty = null;
        _isEmpedMethod = null;
        _instance = null;
        _failures = 0;
        IsEmped = false;
        // Force an immediate probe on the next poll.
        _nextProbeAt = float.NegativeInfinity;
    }

    /// <summary>
    /// Example: a probe at now=10 sets the next one to 10.25, so a poll at 10.1 returns at once
    /// with IsEmped unchanged.
    /// </summary>
    internal static void Poll(float now, bool wanted)
    {
        if (!wanted)
        {
            IsEmped = false;
            _nextProbeAt = float.NegativeInfinity;
            return;
        }
        // Keeps NaN or infinity from being written into the schedule below.
        if (!IsFinite(now)) now = 0f;
        if (now < _nextProbeAt) return;
        // Set before probing so that Defer adds its backoff on top of the normal interval.
        _nextProbeAt = now + ProbeIntervalSeconds;

        if (_isEmpedMethod == null || _instanceProperty == null)
        {
            // Binding is retried only while a member is still missing.
            if (!TryBindFromAppDomain(out _instanceProperty, out _isEmpedMethod))
            {
                Defer(unbound: true, reason: $"{AssemblyName} not loaded or handler shape missing");
                return;
            }
            if (!_reportedBind)
            {
                _reportedBind = true;
                Report("emp bridge bound: EMPPlayerHudHandler.Instance/IsEMPed resolved");
            }
        }

        // A null Instance, or a getter that throws, counts as "not pulsed" rather than as a
        // failure, so it adds no backoff.
        if (!TryReadInstance(_instanceProperty!, out var instance))
        {
            // Handler may be null - that is normal, just report not-emped. Clearing the failures
            // clears the report counter too, as a recovery does.
            _instance = null;
            IsEmped = false;
            _failures = 0;
            _reportedFailures = 0;
            return;
        }

        _instance = instance;
        if (!TryInvoke(_isEmpedMethod!, instance, out var emped))
        {
            Defer(unbound: false, reason: "IsEMPed() threw or returned a non-bool");
            return;
        }
        // The recovery message is not counted as a failure, and clearing the counter lets a later
        // outage report up to three failures again.
        if (_failures > 0)
        {
            Report($"emp bridge recovered after {_failures} failed probe(s)");
            _reportedFailures = 0;
        }
        IsEmped = emped;
        _failures = 0;
    }

    private static void Defer(bool unbound, string reason)
    {
        IsEmped = false;
        _failures++;
        // Growing backoff, capped at four seconds, so a broken binding does not spin every frame.
        _nextProbeAt += Math.Min(4f, ProbeIntervalSeconds * _failures);
        Report($"emp probe deferred: {reason};failures={_failures}", failure: true);
        // Once twelve failures are counted on an unbound attempt, the cached members and instance
        // are dropped.
        if (unbound && _failures >= 12)
        {
            _instance = null;
            _instanceProperty = null;
            _isEmpedMethod = null;
        }
    }

    private static void Report(string message, bool failure = false)
    {
        if (failure)
        {
            // After three failure messages further ones are dropped until the count is cleared.
            if (_reportedFailures >= MaxReportedFailures) return;
            _reportedFailures++;
        }
        // Exceptions from the callback are swallowed so that reporting cannot break a poll.
        try { Diagnostics?.Invoke(message); } catch { }
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Returns the handler type from the first assembly whose name matches exactly (ordinal) and
    /// that contains it, or null when none does or the assemblies can't be listed.
    /// </summary>
    internal static Type? FindHandlerType()
    {
        Assembly[] assemblies;
        try { assemblies = AppDomain.CurrentDomain.GetAssemblies(); }
        catch { return null; }
        foreach (var assembly in assemblies)
        {
            if (assembly == null) continue;
            string name;
            try { name = assembly.GetName().Name; } catch { continue; }
            if (!string.Equals(name, AssemblyName, StringComparison.Ordinal)) continue;
            try
            {
                var type = assembly.GetType(HandlerTypeName, throwOnError: false);
                if (type != null) return type;
            }
            catch { continue; }
        }
        return null;
    }

    private static bool TryBindFromAppDomain(out PropertyInfo? instanceProperty, out MethodInfo? isEmpedMethod)
    {
        instanceProperty = null;
        isEmpedMethod = null;
        Assembly[] assemblies;
        try { assemblies = AppDomain.CurrentDomain.GetAssemblies(); }
        catch { return false; }
        // A same-named assembly that fails to bind does not stop the scan; the next match is
        // tried.
        foreach (var assembly in assemblies)
        {
            if (assembly == null) continue;
            string name;
            try { name = assembly.GetName().Name; } catch { continue; }
            if (!string.Equals(name, AssemblyName, StringComparison.Ordinal)) continue;
            if (TryBind(assembly, HandlerTypeName, out instanceProperty, out isEmpedMethod))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Binds only a public static Instance and a public parameterless instance IsEMPed whose return
    /// type is exactly bool.
    /// </summary>
    internal static bool TryBind(Assembly? assembly, string typeName,
        out PropertyInfo? instanceProperty, out MethodInfo? isEmpedMethod)
    {
        instanceProperty = null;
        isEmpedMethod = null;
        if (assembly == null || string.IsNullOrWhiteSpace(typeName)) return false;
        Type? type;
        try { type = assembly.GetType(typeName, throwOnError: false); }
        catch { return false; }
        if (type == null) return false;
        try
        {
            instanceProperty = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            isEmpedMethod = type.GetMethod("IsEMPed", BindingFlags.Public | BindingFlags.Instance,
                null, Type.EmptyTypes, null);
        }
        catch { return false; }
        if (instanceProperty == null || isEmpedMethod == null) return false;
        if (isEmpedMethod.ReturnType != typeof(bool)) return false;
        // Shape guard: the property type must accept the handler type (itself or a base of it).
        if (!instanceProperty.PropertyType.IsAssignableFrom(type)) return false;
        return true;
    }

    private static bool TryReadInstance(PropertyInfo instanceProperty, out object? instance)
    {
        instance = null;
        if (instanceProperty == null) return false;
        try { instance = instanceProperty.GetValue(null); }
        catch { return false; }
        return instance != null;
    }

    /// <summary>
    /// Succeeds only when the call returns a boxed bool; a null or non-bool result counts as a
    /// failure.
    /// </summary>
    internal static bool TryInvoke(MethodInfo isEmpedMethod, object? instance, out bool emped)
    {
        emped = false;
        if (isEmpedMethod == null || instance == null) return false;
        object? raw;
        try { raw = isEmpedMethod.Invoke(instance, null); }
        catch { return false; }
        if (raw is bool value)
        {
            emped = value;
            return true;
        }
        return false;
    }
}

internal static class EmpGuard
{
    /// <summary>
    /// Number of ForPlayerNavMarker calls now running.
    /// </summary>
    private static int _depth;

    internal static bool Installed { get; private set; }
    internal static bool InScope => _depth > 0;

    /// <summary>
    /// Returns true at once after a successful install; a missing type or method returns false
    /// without patching, so a caller can try again later.
    /// </summary>
    internal static bool TryInstall(Harmony? harmony, Action<string> report)
    {
        if (Installed) return true;
        if (harmony == null) return false;
        try
        {
            var handlerType = EmpBridge.FindHandlerType();
            if (handlerType == null)
            {
                report("scope guard deferred: EOSExt_EMP handler type not loaded yet");
                return false;
            }
            // Matches a single bool parameter, at any visibility, static or instance.
            var hideMarker = handlerType.GetMethod("ForPlayerNavMarker",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static,
                    null, new[] { typeof(bool) }, null);
            if (hideMarker == null)
            {
                report("scope guard skipped: EMPPlayerHudHandler.ForPlayerNavMarker(bool) not found - the whole teammate marker hides during a pulse");
                return false;
            }
            var enter = typeof(EmpGuard).GetMethod(nameof(EnterScope), BindingFlags.Static | BindingFlags.NonPublic);
            var exit = typeof(EmpGuard).GetMethod(nameof(ExitScope), BindingFlags.Static | BindingFlags.NonPublic);
            if (enter == null || exit == null) return false;
            // A finalizer runs even when the original method throws, so the depth still drops and
            // InScope does not stay on.
            harmony.Patch(
                hideMarker,
                prefix: new HarmonyMethod(enter),
                finalizer: new HarmonyMethod(exit));
            Installed = true;
            report("scope guard installed on EMPPlayerHudHandler.ForPlayerNavMarker(bool)");
            return true;
        }
        catch (Exception e)
        {
            report($"scope guard failed: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Only these fields are cleared; the Harmony patch itself is left in place.
    /// </summary>
    internal static void Reset() { _depth = 0; Installed = false; }

    // Nesting depth, not a flag, so a nested call does not clear the scope too early.
    private static void EnterScope() { _depth++; }

    /// <summary>
    /// The floor at zero covers an exit that arrives after Reset has already zeroed the depth.
    /// </summary>
    private static void ExitScope(Exception? __exception) { if (_depth > 0) _depth--; }

    // While a pulse is hiding markers, hides of a registered teammate's marker are skipped.
    [HarmonyPatch(typeof(PlaceNavMarkerOnGO), "SetMarkerVisible")]
    private static class SetMarkerVisiblePatch
    {
        /// <summary>
        /// __0 is the visibility argument. Returning false skips the original, so the hide never
        /// happens.
        /// </summary>
        private static bool Prefix(PlaceNavMarkerOnGO __instance, bool __0)
        {
            // Example: inside the scope, a call with false for a registered teammate is skipped
            // and counted, while any call with true passes through.
            if (!InScope || __0) return true;
            try
            {
                if (__instance == null) return true;
                if (!Plugin.IsRegisteredTeammate(__instance)) return true;
                Plugin.NoteEmpSkip();
                return false;   // keep the marker's real visible state
            }
            catch (Exception e)
            {
                // On an exception the failure is reported and the original runs, so the marker
                // hides as usual.
                Plugin.ReportPlateFailure("emp-guard", e);
                return true;
            }
        }
    }
}

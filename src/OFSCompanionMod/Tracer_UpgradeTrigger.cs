using HarmonyLib;

namespace OFSCompanionMod;

// =====================================================================
// HARMONY TRACE PATCHES (upgrade trigger system diagnostic)
//
// These prefixes are DIAGNOSTIC ONLY -- they log the call and leave the
// original method to run normally.
// =====================================================================

// Prefixes below log when the UpgradeManager trigger routines run and with
// which arguments.

[HarmonyPatch(typeof(UpgradeManager), "TryStartInitialTriggerRoutine")]
public static class Tracer_TryStartInitialTriggerRoutine
{
    /// <summary>
    /// A void prefix never skips the original method; only a bool prefix returning false would.
    /// </summary>
    static void Prefix()
    {
        Plugin.Log.LogInfo($"[Tracer] UpgradeManager.TryStartInitialTriggerRoutine() called");
    }
}

/// <summary>
/// The target method is named by a string, so renaming it in UpgradeManager breaks this patch when
/// patching runs, not at compile time.
/// </summary>
[HarmonyPatch(typeof(UpgradeManager), "InitialTriggerRoutine")]
public static class Tracer_InitialTriggerRoutine
{
    static void Prefix()
    {
        Plugin.Log.LogInfo($"[Tracer] UpgradeManager.InitialTriggerRoutine() called");
    }
}

[HarmonyPatch(typeof(UpgradeManager), "ServerFireInitialServerTriggers")]
public static class Tracer_ServerFireInitialServerTriggers
{
    static void Prefix()
    {
        Plugin.Log.LogInfo($"[Tracer] UpgradeManager.ServerFireInitialServerTriggers() called");
    }
}

[HarmonyPatch(typeof(UpgradeManager), "ServerFireUpgradeTrigger")]
public static class Tracer_ServerFireUpgradeTrigger
{
    /// <summary>
    /// Harmony binds these parameters by name, so type and level must match the names of the
    /// patched method's parameters.
    /// </summary>
    static void Prefix(UpgradeType type, int level)
    {
        Plugin.Log.LogInfo($"[Tracer] UpgradeManager.ServerFireUpgradeTrigger(type={type}, level={level}) called");
    }
}

[HarmonyPatch(typeof(UpgradeManager), "FindTriggerGroup")]
public static class Tracer_FindTriggerGroup
{
    // Log FindTriggerGroup(UpgradeType) so we can correlate which
    // upgradeType is looked up at fire time.
    static void Prefix(UpgradeType type)
    {
        Plugin.Log.LogInfo($"[Tracer] UpgradeManager.FindTriggerGroup(type={type}) called");
    }
}

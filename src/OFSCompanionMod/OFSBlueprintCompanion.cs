using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using GameCreator.Runtime.Common;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OFSCompanionMod;

/// <summary>
/// This GUID is also used as the Harmony id below.
/// </summary>
[BepInPlugin("com.ofsblueprint.companion", "OFS Blueprint Companion", Plugin.ModVersion)]
public class Plugin : BasePlugin
{
    public static ManualLogSource Log;

    public const string ModVersion = "1.9.0";

    public override void Load()
    {
        // The instance log is copied to a static so the runner and the patch classes, which have
        // no plug-in instance, can log.
        Log = base.Log;
        Log.LogInfo("OFSCompanionMod loaded. Auto-exports a blueprint file on every save. Press F8 to force an export manually.");

        // Register our MonoBehaviour type with Il2CppInterop BEFORE any new
        // MonoBehaviour components are added to a GameObject. Without this,
        // AddComponent<CompanionRunner>() fails at runtime because the type
        // is not registered with the IL2CPP runtime.
        ClassInjector.RegisterTypeInIl2Cpp<CompanionRunner>();

        // Spawn a dedicated GameObject for the companion's own logic. It
        // survives scene loads and hunts for SaveLoadManager.Instance on its own.
        var go = new GameObject("OFSCompanionRunner");
        go.AddComponent<CompanionRunner>();
        UnityEngine.Object.DontDestroyOnLoad(go);

        // Apply the Harmony patches defined in THIS assembly only.
        try
        {
            // A patching failure is only logged. The runner and its hotkeys still work without the
            // capture patch.
            new HarmonyLib.Harmony("com.ofsblueprint.companion")
                .PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            Log.LogInfo("Harmony patches applied (scoped to this assembly only).");
        }
        catch (System.Exception ex)
        {
            Log.LogError($"Harmony patching failed: {ex}");
        }
    }
}

// MonoBehaviour spawned by Plugin.Load that polls each frame until it can
// subscribe to EventAfterSave, and listens for the F8, F7 and F6 hotkeys.
public class CompanionRunner : MonoBehaviour
{
    /// <summary>
    /// This is set once and never reset, so only the first manager instance found is subscribed.
    /// </summary>
    private bool subscribed;

    // Required boilerplate for any IL2CPP MonoBehaviour subclass -- the
    // native pointer constructor has to exist for Il2CppInterop's type
    // binding to wrap the instance correctly.
    public CompanionRunner(System.IntPtr ptr) : base(ptr) {}

    void Update()
    {
        if (!subscribed)
        {
            try
            {
                // A null Instance is retried next frame. An exception logs a warning on every
                // frame until subscribing succeeds.
                var sm = SaveLoadManager.Instance;
                if (sm != null)
                {
                    sm.EventAfterSave += (System.Action<int>)OnAfterSave;
                    subscribed = true;
                    Plugin.Log.LogInfo("Subscribed to SaveLoadManager.EventAfterSave.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not subscribe to EventAfterSave yet: {ex.Message}");
            }
        }

        // F8 = manual "Export Blueprint" button.
        if (Keyboard.current != null && Keyboard.current.f8Key.wasPressedThisFrame)
        {
            try
            {
                var sm = SaveLoadManager.Instance;
                // -1 covers both no manager and no slot loaded; either refuses the export.
                int slot = sm != null ? sm.SlotLoaded : -1;
                if (slot < 0)
                {
                    Plugin.Log.LogWarning("F8 pressed but no slot is currently loaded -- can't export.");
                }
                else
                {
                    Plugin.Log.LogInfo($"F8 manual export triggered for slot {slot}.");
                    BlueprintExporter.Export(slot);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Manual export failed: {ex}");
            }
        }

        // F7 = layer dump (see ZoneLayerDumper.cs). Logs the scene colliders
        // grouped by layer.
        if (Keyboard.current != null && Keyboard.current.f7Key.wasPressedThisFrame)
        {
            try
            {
                Plugin.Log.LogInfo("F7 pressed: dumping all scene colliders grouped by layer...");
                ZoneLayerDumper.Dump();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Layer dump failed: {ex}");
            }
        }

        // F6 = upgrade-trigger dump of UpgradeManager's trigger event listeners.
        if (Keyboard.current != null && Keyboard.current.f6Key.wasPressedThisFrame)
        {
            try
            {
                Plugin.Log.LogInfo("F6 pressed: dumping UpgradeManager's trigger event listeners...");
                UpgradeTriggerDumper.Dump();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Upgrade trigger dump failed: {ex}");
            }
        }
    }

    /// <summary>
    /// Exceptions stop here so a failed export never reaches the code that raised EventAfterSave.
    /// </summary>
    private void OnAfterSave(int slot)
    {
        // Fires after every save. Export the slot that was just saved.
        try
        {
            Plugin.Log.LogInfo($"EventAfterSave fired for slot {slot}, exporting blueprint...");
            BlueprintExporter.Export(slot);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Auto-export failed for slot {slot}: {ex}");
        }
    }
}

// Logs the level entry that FindLevelEntry matched, with the listeners of
// its server and client events, and appends the same line to a capture file.
[HarmonyLib.HarmonyPatch(typeof(UpgradeManager), "FindLevelEntry")]
public static class FindLevelEntry_CapturePatch
{
    /// <summary>
    /// Harmony matches group and level by parameter name, and __result is the original's return
    /// value. A null result, meaning no entry matched, logs nothing.
    /// </summary>
    static void Postfix(UpgradeTriggerGroup group, int level, UpgradeTriggerLevelEntry __result)
    {
        try
        {
            if (__result == null) return;

            var sb = new System.Text.StringBuilder();
            // requestedLevel and entryLevel can differ when the matched entry has a lower level
            // than the one asked for.
            sb.Append($"upgradeType={group?.upgradeType} requestedLevel={level} entryLevel={__result.level} desc={__result.description}");
            sb.Append(" | serverEvents: ").Append(DescribeEvent(__result.serverEvents));
            sb.Append(" | clientEvents: ").Append(DescribeEvent(__result.clientEvents));

            Plugin.Log.LogInfo($"[TriggerCapture] {sb}");

            string dir = Path.Combine(BepInEx.Paths.PluginPath, "OFSCompanionMod");
            Directory.CreateDirectory(dir);
            // The file is appended on every match and never truncated, so it grows across
            // sessions.
            File.AppendAllText(Path.Combine(dir, "upgrade_trigger_capture.txt"), sb.ToString() + "\n");
        }
        catch (System.Exception ex)
        {
            // Only a warning is logged, so a capture failure never breaks the patched method.
            Plugin.Log.LogWarning($"FindLevelEntry capture failed: {ex.Message}");
        }
    }

    // Convert a serialized UnityEvent into one-line description for the
    // text dump. Silently ignores target lookup failures.
    internal static string DescribeEvent(UnityEngine.Events.UnityEvent evt)
    {
        if (evt == null) return "(null)";
        int n = 0;
        try { n = evt.GetPersistentEventCount(); }
        catch { return "(count failed)"; }
        if (n == 0) return "(no listeners)";

        var parts = new List<string>();
        for (int i = 0; i < n; i++)
        {
            // Each "?" stays when its lookup fails, so every listener still yields exactly one
            // part.
            string target = "?";
            string type = "?";
            string method = "?";
            string pos = "";
            try {
                UnityEngine.Object to = evt.GetPersistentTarget(i);
                // In Unity a destroyed target also compares equal to null and is shown as "?".
                if (to != null)
                {
                    try { target = to.name; } catch { }
                    try { type = to.GetType().Name; } catch { }
                    UnityEngine.GameObject go = null;
                    try { go = (to as Component)?.gameObject; } catch { }
                    if (go == null)
                    {
                        // Targets aren't always Components; try as GameObject
                        try { go = to as GameObject; } catch { }
                    }
                    if (go != null)
                    {
                        try {
                            var t = go.transform.position;
                            pos = $" @({t.x:F2},{t.y:F2},{t.z:F2})";
                            // Also grab bounds if the object has a collider.
                            var col = go.GetComponent<Collider>();
                            if (col != null)
                            {
                                var b = col.bounds;
                                pos += $" bounds center=({b.center.x:F2},{b.center.y:F2},{b.center.z:F2}) size=({b.size.x:F2},{b.size.y:F2},{b.size.z:F2})";
                            }
                        } catch { }
                    }
                }
            } catch { }
            // The method name is read separately, so a listener with a missing target still shows
            // it.
            try { method = evt.GetPersistentMethodName(i); } catch { }
            // Example: "BuildingObject'B1'.Open @(1.00,0.00,2.00)", with bounds appended when a
            // collider is found.
            parts.Add($"{type}'{target}'.{method}{pos}");
        }
        return string.Join("; ", parts);
    }
}

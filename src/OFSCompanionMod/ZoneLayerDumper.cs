using System.Linq;
using UnityEngine;

namespace OFSCompanionMod;

// =====================================================================
// F7 LAYER DUMP (diagnostic)
//
// Logs every collider in the scene grouped by layer, so the warehouse
// zone and the other trigger volumes can be told apart. Writes no file.
// =====================================================================

public static class ZoneLayerDumper
{
    public static void Dump()
    {
        // In Unity this finds only colliders on active objects.
        var colliders = UnityEngine.Object.FindObjectsOfType<Collider>();
        if (colliders.Length == 0)
        {
            Plugin.Log.LogInfo("[LayerDump] No colliders found in the scene.");
            return;
        }

        // Groups are printed in ascending layer number.
        foreach (var layer in colliders.GroupBy(c => c.gameObject.layer).OrderBy(g => g.Key))
        {
            // A layer with no name prints as ''.
            Plugin.Log.LogInfo($"[LayerDump] layer {layer.Key} '{LayerMask.LayerToName(layer.Key)}': {layer.Count()} collider(s)");
            foreach (var col in layer)
            {
                var b = col.bounds;
                Plugin.Log.LogInfo($"[LayerDump]   {col.gameObject.name} ({col.GetType().Name}) bounds center=({b.center.x:F2},{b.center.y:F2},{b.center.z:F2}) size=({b.size.x:F2},{b.size.y:F2},{b.size.z:F2})");
            }
        }
    }
}

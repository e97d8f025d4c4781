/*
 * Builds a JSON snapshot of the placed buildings and conveyor belts in the loaded scene and writes
 * it to a file for one save slot under the BepInEx plugin folder. The JSON is assembled by hand in
 * a StringBuilder rather than by a serializer. Export writes the header fields first, then the
 * buildings array, then the belts array, adding separators between them so the whole object stays
 * valid JSON. Each header helper catches its own exceptions and falls back to an empty string,
 * null or -1, so one unreadable game value does not stop the export. Belts refer to each other by
 * their position in T_ConveyorBelt.AllBelts, so an instance-ID-to-index lookup is built before any
 * belt is written. Numbers go through F and strings through JsonStr, so the output does not depend
 * on the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace OFSCompanionMod
{
    /// <summary>
    /// Scans the currently-loaded scene for all BuildingObject and T_ConveyorBelt
    /// instances and serialises them to a JSON blueprint file.
    /// No game changes are required – this is a passive read-only export.
    /// </summary>
    public static partial class BlueprintExporter
    {
        // Objects whose world-space position exceeds this magnitude in X or Z are
        // treated as digsite/abandoned-structure nodes — they ship with the map or digsite,
        // are not player-built, and should not appear in the blueprint.
        const float MAX_REASONABLE_COORD = 500f;

        /// <summary>
        /// Writes a JSON file to
        /// BepInEx/plugins/OFSCompanionMod/blueprint_OFS_XXXX.json
        /// where XXXX matches the OFS save-slot number.
        /// </summary>
        public static void Export(int slot)
        {
            // Every Append must keep commas and braces balanced: each header line ends in ",\n",
            // and the warehouse helper also ends its line with a comma so the buildings key can
            // follow directly.
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append($"  \"generatedBy\": \"OFSCompanionMod\",\n");
            sb.Append($"  \"modVersion\": {JsonStr(Plugin.ModVersion)},\n");
            // The round-trip "o" format gives an ISO 8601 UTC timestamp that parses back exactly.
            sb.Append($"  \"capturedAt\": {JsonStr(DateTime.UtcNow.ToString("o"))},\n");
            // D4 pads the slot to four digits, so slot 7 becomes "OFS_0007"; the file name below
            // uses the same padding, so the field and the file name match.
            sb.Append($"  \"saveSlot\": {JsonStr($"OFS_{slot:D4}")},\n");
            sb.Append($"  \"configId\": {JsonStr(GetActiveConfigId())},\n");
            sb.Append($"  \"factorySizeLevel\": {GetFactorySizeLevel()},\n");

            // The call order fixes the key order, and each section relies on the one before it
            // ending with the right separator.
            AppendWarehouseZone(sb);
            AppendBuildings(sb);
            // AppendBuildings stops right after its closing bracket, with no comma or newline, so
            // the separator to the belts key is added here.
            sb.Append(",\n");   // trailing comma after buildings array
            AppendBelts(sb);
            // AppendBelts also stops at its closing bracket, so this newline and brace close the
            // root object.
            sb.Append("\n}\n");

            string dir = Path.Combine(Paths.PluginPath, "OFSCompanionMod");
            // CreateDirectory does nothing if the folder already exists, so repeated exports reuse
            // it.
            Directory.CreateDirectory(dir);
            string filePath = Path.Combine(dir, $"blueprint_OFS_{slot:D4}.json");
            // WriteAllText replaces any earlier blueprint for the same slot rather than appending
            // to it.
            File.WriteAllText(filePath, sb.ToString());
            Plugin.Log.LogInfo($"Blueprint written to: {filePath}");
        }

        // ----------------------------------------------------------------
        //  Header helpers
        // ----------------------------------------------------------------

        static string GetActiveConfigId()
        {
            // Any exception while reading the manager is logged and turned into an empty configId,
            // so the rest of the export continues.
            try
            {
                var mgr = ComputerPropertyManager.Instance;
                // An id is returned only when a property is active; a missing manager or no active
                // property falls through to the empty string.
                if (mgr != null && mgr.HasActiveProperty)
                    return mgr.ActiveProperty.configId;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read active configId: {ex.Message}");
            }
            return "";
        }

        /// <summary>
        /// Writes the warehouse zone as the world-space, axis-aligned bounds of its collider, given
        /// as center and size. It writes null if the warehouse, its trigger or its collider is
        /// missing, or if reading them throws.
        /// </summary>
        static void AppendWarehouseZone(StringBuilder sb)
        {
            try
            {
                var wh = T_Warehouse.Instance;
                if (wh != null && wh.zoneTrigger != null)
                {
                    var col = wh.zoneTrigger.GetComponent<Collider>();
                    if (col != null)
                    {
                        var b = col.bounds;
                        sb.Append($"  \"warehouseZoneBounds\": {{");
                        sb.Append($"\"centerX\":{F(b.center.x)},\"centerY\":{F(b.center.y)},\"centerZ\":{F(b.center.z)},");
                        sb.Append($"\"sizeX\":{F(b.size.x)},\"sizeY\":{F(b.size.y)},\"sizeZ\":{F(b.size.z)}");
                        sb.Append($"}},\n");
                        // Returning here skips the null fallback; both paths end their line with
                        // ",\n", which Export relies on.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read warehouse zone bounds: {ex.Message}");
            }
            sb.Append("  \"warehouseZoneBounds\": null,\n");
        }

        static int GetFactorySizeLevel()
        {
            try
            {
                var um = UpgradeManager.Instance;
                if (um != null)
                    return um.GetUpgradeLevel(UpgradeType.FactorySize);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read FactorySize upgrade level: {ex.Message}");
            }
            // -1 stands for an unreadable level, kept apart from real upgrade levels.
            return -1;
        }

        // ----------------------------------------------------------------
        //  Sampling t values
        // ----------------------------------------------------------------
        static readonly float[] SampleTs = { 0f, 0.25f, 0.5f, 0.75f, 1f };

        // ----------------------------------------------------------------
        //  Buildings
        // ----------------------------------------------------------------

        static void AppendBuildings(StringBuilder sb)
        {
            // FindObjectsOfType scans the scene for active objects only, so the counts logged
            // below cover just those.
            var all = UnityEngine.Object.FindObjectsOfType<BuildingObject>();
            var filtered = new List<BuildingObject>();
            foreach (var b in all)
            {
                // Buildings still being positioned (not IsPlaced) are left out, as are destroyed
                // ones.
                if (b == null || !b.IsPlaced) continue;
                var pos = b.transform.position;
                // Only X and Z are checked, so height never excludes a building. For example,
                // (600, 0, 10) is dropped, while (-499, 80, 499) is kept.
                if (Mathf.Abs(pos.x) > MAX_REASONABLE_COORD || Mathf.Abs(pos.z) > MAX_REASONABLE_COORD) continue;
                filtered.Add(b);
            }
            Plugin.Log.LogInfo($"Found {all.Length} BuildingObject instances, {filtered.Count} placed (after excluding out-of-range/digsite coordinates).");

            sb.Append("  \"buildings\": [\n");
            for (int i = 0; i < filtered.Count; i++)
            {
                var b = filtered[i];

                string uid = "";
                string itemId = "";
                // Each property is read in its own try, so a failure empties only that field and
                // is logged with the building's index in the filtered list.
                try { uid = b.UniqueBuildingId; }
                catch (Exception ex) { Plugin.Log.LogWarning($"UniqueBuildingId failed on building {i}: {ex.Message}"); }
                try { itemId = b.buildingItemSO != null ? b.buildingItemSO.GetBuildingID() : ""; }
                catch (Exception ex) { Plugin.Log.LogWarning($"GetBuildingID failed on building {i}: {ex.Message}"); }

                var pos = b.transform.position;
                var rot = b.transform.rotation;

                bool wasOnSocket = false;
                // A nonzero socket net ID is written as wasOnSocket true; a read that throws is
                // ignored and leaves it false.
                try { wasOnSocket = b.TargetSocketNetId != 0u; } catch { }

                sb.Append($"    {{\n");
                sb.Append($"      \"uniqueId\": {JsonStr(uid)},\n");
                sb.Append($"      \"buildingItemSOId\": {JsonStr(itemId)},\n");
                sb.Append($"      \"posX\": {F(pos.x)}, \"posY\": {F(pos.y)}, \"posZ\": {F(pos.z)},\n");
                // The rotation is written as raw quaternion components, not as Euler angles as it
                // is for belts.
                sb.Append($"      \"rotX\": {F(rot.x)}, \"rotY\": {F(rot.y)}, \"rotZ\": {F(rot.z)}, \"rotW\": {F(rot.w)},\n");
                sb.Append($"      \"wasOnSocket\": {(wasOnSocket ? "true" : "false")}\n");
                // Every object gets a trailing comma except the last; with zero buildings the
                // array is just "[\n  ]".
                sb.Append(i < filtered.Count - 1 ? "    },\n" : "    }\n");
            }
            sb.Append("  ]");
        }

        // ----------------------------------------------------------------
        //  Belts
        // ----------------------------------------------------------------

        static void AppendBelts(StringBuilder sb)
        {
            // The order of this list defines every belt index in the file, including nextBeltIndex
            // and previousBeltIndices.
            var allBelts = T_ConveyorBelt.AllBelts;
            int count = allBelts.Count;
            Plugin.Log.LogInfo($"Found {count} T_ConveyorBelt instances.");

            // Build instance-ID → list-index lookup
            var idToIndex = new Dictionary<int, int>();
            for (int i = 0; i < count; i++)
            {
                var b = allBelts[i];
                if (b == null) continue;
                // Instance IDs identify live objects. If the same belt appeared twice in the list,
                // the later index would overwrite the earlier one.
                idToIndex[b.GetInstanceID()] = i;
            }

            sb.Append("  \"belts\": [\n");

            for (int idx = 0; idx < count; idx++)
            {
                var belt = allBelts[idx];

                if (belt == null)
                {
                    // A null entry is written as null rather than skipped, so each array position
                    // still equals the belt's list index.
                    sb.Append(idx < count - 1 ? "    null,\n" : "    null\n");
                    continue;
                }

                string saveId = "";
                try { saveId = belt.SaveID; }
                catch (Exception ex) { Plugin.Log.LogWarning($"SaveID failed on belt {idx}: {ex.Message}"); }

                string beltGoName = belt.gameObject != null ? belt.gameObject.name : "";

                var pos = belt.transform.position;
                var rot = belt.transform.rotation;
                // Only the Y Euler angle is exported below.
                var euler = rot.eulerAngles;

                int laneCount = 0;
                try { laneCount = belt.GetLaneCount(); }
                catch (Exception ex) { Plugin.Log.LogWarning($"GetLaneCount failed on belt {idx}: {ex.Message}"); }

                bool isSplitter = false;
                try { isSplitter = belt.IsSplitter; }
                catch { }

                // nextBelt index
                int nextBeltIdx = -1;
                // nextBeltIdx stays -1 when there is no next belt, when that belt is not in
                // AllBelts, or when the call throws.
                try
                {
                    if (belt.HasNextBelt())
                    {
                        var nb = belt.GetNextBelt();
                        if (nb != null && idToIndex.TryGetValue(nb.GetInstanceID(), out int ni))
                            nextBeltIdx = ni;
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"GetNextBelt failed on belt {idx}: {ex.Message}"); }

                // previousBelts indices
                var prevIndices = new List<int>();
                try
                {
                    if (belt.HasPreviousBelts())
                    {
                        var prevList = belt.GetPreviousBelts();
                        // Previous belts missing from the lookup are silently dropped, so this
                        // list can be shorter than GetPreviousBelts.
                        for (int pi = 0; pi < prevList.Count; pi++)
                        {
                            var pb = prevList[pi];
                            if (pb != null && idToIndex.TryGetValue(pb.GetInstanceID(), out int pidx))
                                prevIndices.Add(pidx);
                        }
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"GetPreviousBelts failed on belt {idx}: {ex.Message}"); }

                // exit SyncLists → plain arrays
                bool[] savedExitStates = null;
                int[] savedExitFilterTypes = null;
                string[] savedExitFilterItemIds = null;
                // All three lists are read in one try. If a later read throws, the arrays copied
                // before it are kept and the remaining ones stay null, which is written as JSON
                // null.
                try
                {
                    var stateList = belt.exitStates;
                    if (stateList != null)
                    {
                        // Copying the synced lists into plain arrays lets the shared serializers
                        // below handle them.
                        savedExitStates = new bool[stateList.Count];
                        for (int i = 0; i < stateList.Count; i++) savedExitStates[i] = stateList[i];
                    }

                    var typeList = belt.exitFilterTypes;
                    if (typeList != null)
                    {
                        savedExitFilterTypes = new int[typeList.Count];
                        for (int i = 0; i < typeList.Count; i++) savedExitFilterTypes[i] = typeList[i];
                    }

                    var itemIdList = belt.exitFilterItemIds;
                    if (itemIdList != null)
                    {
                        savedExitFilterItemIds = new string[itemIdList.Count];
                        for (int i = 0; i < itemIdList.Count; i++) savedExitFilterItemIds[i] = itemIdList[i];
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"Reading exit SyncLists failed on belt {idx}: {ex.Message}"); }

                sb.Append($"    {{\n");
                sb.Append($"      \"index\": {idx},\n");
                sb.Append($"      \"saveId\": {JsonStr(saveId)},\n");
                sb.Append($"      \"name\": {JsonStr(beltGoName)},\n");
                sb.Append($"      \"position\": {{ \"x\": {F(pos.x)}, \"y\": {F(pos.y)}, \"z\": {F(pos.z)} }},\n");
                sb.Append($"      \"eulerY\": {F(euler.y)},\n");
                sb.Append($"      \"isSplitter\": {(isSplitter ? "true" : "false")},\n");
                sb.Append($"      \"laneCount\": {laneCount},\n");
                sb.Append($"      \"nextBeltIndex\": {nextBeltIdx},\n");
                sb.Append($"      \"previousBeltIndices\": [{string.Join(",", prevIndices)}],\n");

                // lanePoints: laneCount arrays of 5 Vector3s
                sb.Append("      \"lanePoints\": [\n");
                // When laneCount is 0, for example because GetLaneCount threw, lanePoints is an
                // empty array.
                for (int lane = 0; lane < laneCount; lane++)
                {
                    sb.Append("        [");
                    // Each lane gets one world point per entry in SampleTs (t = 0, 0.25, 0.5,
                    // 0.75, 1), so a two-lane belt yields two arrays of five points.
                    for (int ti = 0; ti < SampleTs.Length; ti++)
                    {
                        Vector3 p = default;
                        bool ok = false;
                        try
                        {
                            p = belt.GetPointWorld(lane, SampleTs[ti]);
                            ok = true;
                        }
                        catch (Exception ex) { Plugin.Log.LogWarning($"GetPointWorld failed on belt {idx} lane {lane}: {ex.Message}"); }

                        // A failed sample writes null in its slot, so every position still lines
                        // up with its t value.
                        sb.Append(ok
                            ? $"{{\"x\":{F(p.x)},\"y\":{F(p.y)},\"z\":{F(p.z)}}}"
                            : "null");
                        if (ti < SampleTs.Length - 1) sb.Append(",");
                    }
                    sb.Append("]");
                    if (lane < laneCount - 1) sb.Append(",");
                    sb.Append("\n");
                }
                sb.Append("      ],\n");

                // TransformArrayToJson returns items without brackets, so the brackets are added
                // here; a null array becomes [].
                sb.Append($"      \"exitPoints\": [{TransformArrayToJson(belt.exitPoints)}],\n");
                sb.Append($"      \"entryPoints\": [{TransformArrayToJson(belt.entryPoints)}],\n");

                // These fields are null when the list was missing or its read failed, and [] when
                // the list was present but empty.
                sb.Append($"      \"savedExitStates\": {BoolArrayToJson(savedExitStates)},\n");
                sb.Append($"      \"savedExitFilterTypes\": {IntArrayToJson(savedExitFilterTypes)},\n");
                sb.Append($"      \"savedExitFilterItemIds\": {StringArrayToJson(savedExitFilterItemIds)}\n");

                // The comma rule counts null entries too, so the last list position closes the
                // array without a comma whether or not it is null.
                sb.Append(idx < count - 1 ? "    },\n" : "    }\n");
            }

            sb.Append("  ]");
        }

        // ----------------------------------------------------------------
        //  Primitive array serialisers
        // ----------------------------------------------------------------

        static string BoolArrayToJson(bool[] arr)
        {
            // A null array becomes JSON null, while an empty array becomes [].
            if (arr == null) return "null";
            var parts = new List<string>();
            foreach (var b in arr) parts.Add(b ? "true" : "false");
            return "[" + string.Join(",", parts) + "]";
        }

        static string IntArrayToJson(int[] arr)
        {
            if (arr == null) return "null";
            var parts = new List<string>();
            // Invariant culture keeps the output as plain digits whatever the machine's regional
            // settings are.
            foreach (var i in arr) parts.Add(i.ToString(CultureInfo.InvariantCulture));
            return "[" + string.Join(",", parts) + "]";
        }

        static string StringArrayToJson(string[] arr)
        {
            if (arr == null) return "null";
            var parts = new List<string>();
            foreach (var s in arr) parts.Add(JsonStr(s));
            return "[" + string.Join(",", parts) + "]";
        }

        static string TransformArrayToJson(Transform[] arr)
        {
            // An empty string lets the caller's brackets form [] for a null array.
            if (arr == null) return "";
            var parts = new List<string>();
            foreach (var t in arr)
            {
                // A destroyed or unset Transform keeps its slot as null, so indices match the exit
                // or entry list.
                if (t == null) { parts.Add("null"); continue; }
                var p = t.position;
                parts.Add($"{{\"x\":{F(p.x)},\"y\":{F(p.y)},\"z\":{F(p.z)}}}");
            }
            return string.Join(",", parts);
        }

        // ----------------------------------------------------------------
        //  Tiny helpers
        // ----------------------------------------------------------------

        /// <summary>Format float as invariant-culture string (dot decimal separator).</summary>
        static string F(float v) => v.ToString("F4", CultureInfo.InvariantCulture);

        /// <summary>Quote and escape a string for JSON.</summary>
        static string JsonStr(string s)
        {
            // A null string becomes an unquoted JSON null; the header helpers return "" instead,
            // so their fields are always quoted strings.
            if (s == null) return "null";
            // Backslashes are escaped first, so the backslashes added for quotes and newlines are
            // not doubled. For example, a"b\c becomes "a\"b\\c".
            string escaped = s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
            return $"\"{escaped}\"";
        }
    }
}

/*
 * Tests the plug-in end to end through the Game helper: each test starts from NewScene, directly
 * or through TriggerScene, builds objects with Spawn, Box and Belt, then makes the plug-in act by
 * saving or loading a slot, running a frame with F6, F7 or F8 pressed, or calling UpgradeManager
 * methods. Results are read from the log text that Logged collects while the action runs, and from
 * the blueprint and capture files under Dir. The scene, AllBelts, the singletons and the keyboard
 * are all static, so the tests rely on running one at a time, as the assembly attribute in Game
 * sets.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using GameCreator.Runtime.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static OFSCompanionMod.Tests.Game;

namespace OFSCompanionMod.Tests;

public class JobTests
{
    [Fact]
    public void LoadSpawnsTheRunnerAndAppliesThePatches()
    {
        NewScene();
        // NewScene has already unloaded the scene, so finding exactly one runner also shows it
        // outlives an unload.
        var runner = Assert.Single(UnityEngine.Object.FindObjectsOfType<CompanionRunner>());
        Assert.Equal("OFSCompanionRunner", runner.gameObject.name);

        var um = UpgradeManager.Instance = new UpgradeManager();
        // The manager has no trigger groups, so FindTriggerGroup returns null and FindLevelEntry
        // is never reached; both traced calls still log.
        string log = Logged(() => um.ServerFireUpgradeTrigger(UpgradeType.WarehouseSize, 4));
        Assert.Contains("[Tracer] UpgradeManager.ServerFireUpgradeTrigger(type=WarehouseSize, level=4) called", log);
        Assert.Contains("[Tracer] UpgradeManager.FindTriggerGroup(type=WarehouseSize) called", log);
    }

    /// <summary>
    /// The slot is padded to four digits: slot 3 reads blueprint_OFS_0003.json.
    /// </summary>
    static JsonElement Blueprint(int slot) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, $"blueprint_OFS_{slot:D4}.json"))).RootElement;

    /// <summary>
    /// The belt's position in AllBelts, in call order, is the index the blueprint uses for it.
    /// </summary>
    static T_ConveyorBelt Belt(string name, float x, params (Vector3, Vector3)[] lanes)
    {
        var belt = Spawn<T_ConveyorBelt>(name, x);
        belt.lanes.AddRange(lanes);
        T_ConveyorBelt.AllBelts.Add(belt);
        return belt;
    }

    [Fact]
    public void SaveExportsTheSceneAsABlueprint()
    {
        NewScene();
        ComputerPropertyManager.Instance = new() { ActiveProperty = new() { configId = "cfg-7" } };
        UpgradeManager.Instance = new() { upgradeLevels = { [UpgradeType.FactorySize] = 2 } };
        // The zone's bounds center (1, 2, 3) and size (10, 4, 10) are what the centerZ and sizeX
        // checks read back.
        T_Warehouse.Instance = new() { zoneTrigger = Box("Zone", 9, new(1f, 2f, 3f), new(10f, 4f, 10f)).gameObject };
        // Only u1 and u2 are expected back, so the unplaced u3 and the placed building at x 600
        // are both left out; u1 has socket 5 and u2 socket 0, giving wasOnSocket true and false.
        foreach (var (uid, placed, x, socket) in new[] { ("u1", true, 10f, 5u), ("u2", true, -20f, 0u), ("u3", false, 0f, 0u), ("dig", true, 600f, 0u) })
        {
            var b = Spawn<BuildingObject>(uid, x);
            (b.UniqueBuildingId, b.IsPlaced, b.TargetSocketNetId, b.buildingItemSO) = (uid, placed, socket, new() { buildingId = "smelter" });
        }
        // One lane from x 0 to x 4, which the lanePoints check expects as five points at x 0, 1,
        // 2, 3 and 4.
        var first = Belt("Belt A", 0f, (new(0f, 0f, 0f), new(4f, 0f, 0f)));
        // A yaw of 90 degrees, read back as eulerY 90 to three decimals.
        first.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        // The first exit sits at (1, 0, 3), hence z 3; the null second exit is expected as a JSON
        // null.
        first.exitPoints = new[] { Spawn<Transform>("Exit", 1f, 3f), null };
        first.exitStates.AddRange(new[] { true, false });
        first.exitFilterItemIds.AddRange(new[] { "ore", null });
        // Indices now run Belt A 0, null 1, Belt B 2, Splitter 3: belts[1] is null, Belt A's next
        // is 3, the splitter has no next (-1) and its previous belts are [0, 2].
        T_ConveyorBelt.AllBelts.Add(null);
        var second = Belt("Belt B", 2f);
        var splitter = Belt("Splitter", 4f);
        splitter.IsSplitter = true;
        first.nextBelt = second.nextBelt = splitter;

        // Saving through the shared manager is what produces the slot 3 blueprint, with saveSlot
        // "OFS_0003".
        Saves.Save(3);

        var bp = Blueprint(3);
        Assert.Equal("OFS_0003", bp.GetProperty("saveSlot").GetString());
        Assert.Equal("cfg-7", bp.GetProperty("configId").GetString());
        Assert.Equal(2, bp.GetProperty("factorySizeLevel").GetInt32());
        Assert.Equal(3.0, bp.GetProperty("warehouseZoneBounds").GetProperty("centerZ").GetDouble());
        Assert.Equal(10.0, bp.GetProperty("warehouseZoneBounds").GetProperty("sizeX").GetDouble());
        var buildings = bp.GetProperty("buildings").EnumerateArray().ToList();
        Assert.Equal(new[] { "u1", "u2" }, buildings.Select(b => b.GetProperty("uniqueId").GetString()));
        Assert.Equal(new[] { true, false }, buildings.Select(b => b.GetProperty("wasOnSocket").GetBoolean()));

        var belts = bp.GetProperty("belts");
        Assert.Equal(JsonValueKind.Null, belts[1].ValueKind);
        Assert.Equal(3, belts[0].GetProperty("nextBeltIndex").GetInt32());
        Assert.Equal(-1, belts[3].GetProperty("nextBeltIndex").GetInt32());
        Assert.Equal("[0,2]", belts[3].GetProperty("previousBeltIndices").GetRawText());
        Assert.Equal(90.0, belts[0].GetProperty("eulerY").GetDouble(), 3);
        var lane = belts[0].GetProperty("lanePoints")[0];
        Assert.Equal(new[] { 0.0, 1.0, 2.0, 3.0, 4.0 }, lane.EnumerateArray().Select(p => p.GetProperty("x").GetDouble()));
        var exits = belts[0].GetProperty("exitPoints");
        Assert.Equal(3.0, exits[0].GetProperty("z").GetDouble());
        Assert.Equal(JsonValueKind.Null, exits[1].ValueKind);
        // entryPoints was never set on Belt A and is expected as an empty array.
        Assert.Equal("[]", belts[0].GetProperty("entryPoints").GetRawText());
        Assert.Equal("[true,false]", belts[0].GetProperty("savedExitStates").GetRawText());
        Assert.Equal("[\"ore\",null]", belts[0].GetProperty("savedExitFilterItemIds").GetRawText());
    }

    [Fact]
    public void F8ExportsOnlyWithALoadedSlot()
    {
        NewScene();
        // A fresh manager has SlotLoaded -1; the finally puts the shared one back as Instance even
        // when an assert fails.
        var sm = SaveLoadManager.Instance = new SaveLoadManager();
        try
        {
            // Zero while Dir does not exist yet; comparing counts shows the refused F8 wrote no
            // file.
            int Files() => Directory.Exists(Dir) ? Directory.GetFiles(Dir).Length : 0;
            int files = Files();
            string log = Logged(() => Host.RunFrame(Keyboard.current.f8Key));
            Assert.Contains("[Warning:OFS Blueprint Companion] F8 pressed but no slot is currently loaded -- can't export.", log);
            Assert.Equal(files, Files());

            sm.Load(9);
            Host.RunFrame(Keyboard.current.f8Key);
            var bp = Blueprint(9);
            // NewScene left the warehouse, property and upgrade managers null, which the blueprint
            // gives as null bounds, an empty configId and a factory size level of -1.
            Assert.Equal(JsonValueKind.Null, bp.GetProperty("warehouseZoneBounds").ValueKind);
            Assert.Equal("", bp.GetProperty("configId").GetString());
            Assert.Equal(-1, bp.GetProperty("factorySizeLevel").GetInt32());
        }
        finally { SaveLoadManager.Instance = Saves; }
    }

    [Fact]
    public void F7DumpsCollidersByLayer()
    {
        NewScene();
        // NewScene left no collider behind, so the first dump reports none.
        Assert.Contains("No colliders found", Logged(() => Host.RunFrame(Keyboard.current.f7Key)));

        LayerMask.Names[9] = "Zone";
        Box("Zone", 9, new(1f, 2f, 3f), new(10f, 4f, 10f));
        Box("Rock", 0, new(5f, 0f, 5f), new(1f, 1f, 1f));
        Box("Crate", 0, new(6f, 0f, 6f), new(1f, 1f, 1f));
        string log = Logged(() => Host.RunFrame(Keyboard.current.f7Key));

        // Groups come in ascending layer order, so layer 0 is logged before layer 9; layer 0 has
        // no entry in Names and shows ''.
        int layer0 = log.IndexOf("layer 0 '': 2 collider(s)"), layer9 = log.IndexOf("layer 9 'Zone': 1 collider(s)");
        Assert.True(layer0 >= 0 && layer9 > layer0, log);
        // Both layer-0 colliders must be listed between the two layer headers.
        Assert.InRange(log.IndexOf("Rock (BoxCollider)"), layer0, layer9);
        Assert.InRange(log.IndexOf("Crate (BoxCollider)"), layer0, layer9);
        Assert.True(log.IndexOf("Zone (BoxCollider) bounds center=(1.00,2.00,3.00) size=(10.00,4.00,10.00)") > layer9, log);
    }

    // Two trigger groups whose entries have listeners on scene objects.
    static UpgradeManager TriggerScene()
    {
        NewScene();
        // The gate's object stands at (5, 0, 5) while its bounds center is at height 1, so the F6
        // line shows two different points.
        var gate = Box("Gate", 0, new(5f, 1f, 5f), new(2f, 2f, 2f));
        var wall = Spawn<Transform>("Wall", 7f).gameObject;
        // The cast gives the tuples one element type, so a collider and a GameObject can both be
        // targets.
        var entries = new[] { (1, "small", (UnityEngine.Object)gate), (3, "large", wall), (1, "shelves", wall) }.Select(e =>
        {
            var entry = new UpgradeTriggerLevelEntry { level = e.Item1, description = e.Item2 };
            entry.serverEvents.AddPersistentListener(e.Item3, "SetActive");
            return entry;
        }).ToList();
        var um = UpgradeManager.Instance = new UpgradeManager();
        // FactorySize has entries at levels 1 and 3, WarehouseSize one at level 1; the current
        // levels below are 2 and 1.
        um.triggerGroups.Add(new() { upgradeType = UpgradeType.FactorySize, levels = { entries[0], entries[1] } });
        um.triggerGroups.Add(new() { upgradeType = UpgradeType.WarehouseSize, levels = { entries[2] } });
        um.upgradeLevels[UpgradeType.FactorySize] = 2;
        um.upgradeLevels[UpgradeType.WarehouseSize] = 1;
        return um;
    }

    [Fact]
    public void F6DumpsEveryTriggerLevelEntry()
    {
        TriggerScene();
        string log = Logged(() => Host.RunFrame(Keyboard.current.f6Key));
        // One line per level entry across both groups: three in all.
        Assert.Equal(3, log.Split('\n').Count(l => l.Contains("[TriggerDump] upgradeType=")));
        // The line shows the target's type and name, the method, the object's position and, for a
        // collider, its bounds; an event without listeners prints "(no listeners)".
        Assert.Contains("upgradeType=FactorySize level=1 desc=small | serverEvents: BoxCollider'Gate'.SetActive @(5.00,0.00,5.00) bounds center=(5.00,1.00,5.00) size=(2.00,2.00,2.00) | clientEvents: (no listeners)", log);
        Assert.Contains("upgradeType=WarehouseSize level=1 desc=shelves | serverEvents: GameObject'Wall'.SetActive @(7.00,0.00,0.00) |", log);

        UpgradeManager.Instance = null;
        Assert.Contains("[Warning:OFS Blueprint Companion] F6 pressed but UpgradeManager.Instance is null", Logged(() => Host.RunFrame(Keyboard.current.f6Key)));
    }

    [Fact]
    public void InitialTriggerRoutineIsTracedAndCaptured()
    {
        var um = TriggerScene();
        string capture = Path.Combine(Dir, "upgrade_trigger_capture.txt");
        // File.Delete does nothing when the file is missing; clearing it leaves only this run's
        // captures.
        File.Delete(capture);
        string log = Logged(um.TryStartInitialTriggerRoutine);

        var traced = new[] { "TryStartInitialTriggerRoutine()", "InitialTriggerRoutine()", "ServerFireInitialServerTriggers()",
            "ServerFireUpgradeTrigger(type=FactorySize, level=2)", "FindTriggerGroup(type=FactorySize)" }
            .Select(call => log.IndexOf($"[Tracer] UpgradeManager.{call} called")).ToList();
        Assert.DoesNotContain(-1, traced);
        // The traced calls must log in the order the routine makes them, so their log positions
        // must already be sorted.
        Assert.Equal(traced.OrderBy(i => i), traced);

        // FactorySize at level 2 gets the level 1 entry, the highest not above 2, not the level 3
        // one; WarehouseSize at 1 gets its level 1 entry.
        var captured = new[] { "upgradeType=FactorySize requestedLevel=2 entryLevel=1 desc=small",
            "upgradeType=WarehouseSize requestedLevel=1 entryLevel=1 desc=shelves" };
        Assert.Equal(2, log.Split('\n').Count(l => l.Contains("[TriggerCapture]")));
        var lines = File.ReadAllLines(capture);
        // One captured line per group, in trigger group order; each file line starts with the text
        // the log shows and may carry more after it.
        Assert.Equal(2, lines.Length);
        foreach (var (line, i) in captured.Select((c, i) => (c, i)))
        {
            Assert.Contains($"[TriggerCapture] {line}", log);
            Assert.StartsWith(line, lines[i]);
        }
    }
}

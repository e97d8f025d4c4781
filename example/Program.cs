// Example host: does the part of BepInEx and the game, and no more. It loads the plug-in,
// builds the scene named as the first argument into the stand-ins, runs one frame, then
// reads commands from standard input and runs one frame after each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameCreator.Runtime.Common;
using OFSCompanionMod;
using UnityEngine;
using UnityEngine.InputSystem;

// Loaded before the scene is built, so any object the plug-in creates is already in the host's
// object list when the first frame runs.
new Plugin().Load();

// IncludeFields is needed because every scene class uses public fields, which the serializer
// otherwise skips; the converter lets UpgradeType values such as a group's type be written by
// name, as "FactorySize".
var options = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
// Parts missing from the file keep their initializer values, so an empty object {} gives empty
// lists, a null configId and no warehouse zone.
var scene = JsonSerializer.Deserialize<SceneFile>(File.ReadAllText(args[0]), options);
// Filled by Place under each object's name and read when trigger listeners are bound; a repeated
// name points to the last object placed with it, though both stay in the scene.
var objects = new Dictionary<string, GameObject>();

SaveLoadManager.Instance = new SaveLoadManager();
// A missing configId leaves ActiveProperty null, so HasActiveProperty is false.
ComputerPropertyManager.Instance = new() { ActiveProperty = scene.configId == null ? null : new() { configId = scene.configId } };
// A layer not listed here gets an empty name from LayerToName.
foreach (var (layer, name) in scene.layers) LayerMask.Names[layer] = name;
foreach (var c in scene.colliders) Collider(c);
// The zone is placed like any other collider, so it also gets an entry in objects; without one,
// zoneTrigger stays null.
T_Warehouse.Instance = new() { zoneTrigger = scene.warehouseZone == null ? null : Collider(scene.warehouseZone) };

foreach (var b in scene.buildings)
{
    // The building's object is named by its unique id, which is also the name listeners use to
    // target it.
    var building = Place(b.uniqueId, b.position, b.yaw).AddComponent<BuildingObject>();
    (building.UniqueBuildingId, building.IsPlaced, building.TargetSocketNetId) = (b.uniqueId, b.placed, b.socketNetId);
    building.buildingItemSO = new() { buildingId = b.itemId };
}

foreach (var b in scene.belts)
{
    var belt = Place(b.name, b.position, b.yaw).AddComponent<T_ConveyorBelt>();
    (belt.SaveID, belt.IsSplitter) = (b.saveId, b.splitter);
    // Each lane is a [start, end] pair of three-float points, between which GetPointWorld
    // interpolates.
    belt.lanes.AddRange(b.lanes.Select(l => (V(l[0]), V(l[1]))));
    // A null point stays a null slot; the others become objects named with their index counted
    // over the nulls too, so [[1,0,3], null, [2,0,0]] gives "Belt A exit 0", null and "Belt A exit
    // 2".
    belt.exitPoints = Points($"{b.name} exit", b.exitPoints);
    belt.entryPoints = Points($"{b.name} entry", b.entryPoints);
    belt.exitStates.AddRange(b.exitStates);
    belt.exitFilterTypes.AddRange(b.exitFilterTypes);
    belt.exitFilterItemIds.AddRange(b.exitFilterItemIds);
    // AllBelts starts empty here, so a belt's index in it matches its index in scene.belts, which
    // the next field relies on.
    T_ConveyorBelt.AllBelts.Add(belt);
}
// Links are made in a second pass because next can point to a belt later in the file; -1 means
// none, and next = 2 on the first belt makes it a previous belt of the third.
for (int i = 0; i < scene.belts.Count; i++)
    if (scene.belts[i].next >= 0) T_ConveyorBelt.AllBelts[i].nextBelt = T_ConveyorBelt.AllBelts[scene.belts[i].next];

var um = UpgradeManager.Instance = new UpgradeManager();
// A type not listed reads as level 0 through GetUpgradeLevel.
foreach (var (type, level) in scene.upgradeLevels) um.upgradeLevels[type] = level;
foreach (var g in scene.triggerGroups)
{
    um.triggerGroups.Add(new()
    {
        upgradeType = g.type,
        levels = g.levels.Select(l =>
        {
            var entry = new UpgradeTriggerLevelEntry { level = l.level, description = l.description };
            // Targets are looked up by name among the objects placed above; an unknown name throws
            // KeyNotFoundException and stops the host.
            foreach (var s in l.server) entry.serverEvents.AddPersistentListener(objects[s.target], s.method);
            foreach (var c in l.client) entry.clientEvents.AddPersistentListener(objects[c.target], c.method);
            return entry;
        }).ToList(),
    });
}

// First frame, with no key pressed, before any command is read.
Host.RunFrame();

var keys = new Dictionary<string, KeyControl> { ["F6"] = Keyboard.current.f6Key, ["F7"] = Keyboard.current.f7Key, ["F8"] = Keyboard.current.f8Key };
string line;
// Ends on end of input or on a line that is "quit" once trimmed.
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Stays null except after a key command, so the frame after any other command presses nothing.
    KeyControl key = null;
    // Empty entries are dropped, so "  save   3 " matches ["save", "3"]; each pattern takes
    // exactly two words, so "save 3 x" falls to the usage line.
    switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        case ["load", var n] when int.TryParse(n, out int slot):
            SaveLoadManager.Instance.Load(slot);
            // With the slot loaded, the initial routine fires each group's trigger at its current
            // level.
            um.TryStartInitialTriggerRoutine();
            break;
        case ["save", var n] when int.TryParse(n, out int slot):
            // Save also sets SlotLoaded and raises EventAfterSave with the slot number.
            SaveLoadManager.Instance.Save(slot);
            break;
        case ["key", var k] when keys.TryGetValue(k, out key):
            break;
        // This Enum.TryParse is case-sensitive and also takes a number, so "upgrade 1" raises
        // WarehouseSize.
        case ["upgrade", var t] when Enum.TryParse(t, out UpgradeType type):
            // Raises the level by one, e.g. FactorySize 2 to 3, then fires the trigger for 3,
            // whose entry is the highest one not above 3.
            um.upgradeLevels[type] = um.GetUpgradeLevel(type) + 1;
            um.ServerFireUpgradeTrigger(type, um.GetUpgradeLevel(type));
            break;
        default:
            Console.WriteLine("usage: load N | save N | key F6|F7|F8 | upgrade TYPE | quit");
            break;
    }
    // Runs after every line, the usage line included; a pressed key is down for this frame only.
    Host.RunFrame(key);
}

GameObject Place(string name, float[] position, float yaw = 0f, int layer = 0)
{
    // The layer is 0 unless given.
    var go = new GameObject(name) { layer = layer };
    go.transform.position = V(position);
    // Only a yaw about the Y axis is applied.
    go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    // The assignment both records the object and returns it.
    return objects[name] = go;
}

GameObject Collider(ColliderData c)
{
    // The object sits at the box center, and its bounds are set in world space around the same
    // center.
    var go = Place(c.name, c.center, 0f, c.layer);
    go.AddComponent<BoxCollider>().bounds = new Bounds(V(c.center), V(c.size));
    return go;
}

Transform[] Points(string name, List<float[]> points) =>
    points.Select((p, i) => p == null ? null : Place($"{name} {i}", p).transform).ToArray();

// Needs at least three elements; extra ones are ignored.
static Vector3 V(float[] a) => new(a[0], a[1], a[2]);

// The scene file; a missing part leaves that manager or list empty.
class SceneFile
{
    public string configId;
    public Dictionary<int, string> layers = new();
    public Dictionary<UpgradeType, int> upgradeLevels = new();
    public ColliderData warehouseZone;
    public List<ColliderData> colliders = new();
    public List<BuildingData> buildings = new();
    public List<BeltData> belts = new();
    public List<GroupData> triggerGroups = new();
}

class ColliderData { public string name; public int layer; public float[] center, size; }

class BuildingData { public string uniqueId, itemId; public float[] position; public float yaw; public bool placed; public uint socketNetId; }

class BeltData
{
    public string saveId, name;
    public float[] position;
    public float yaw;
    public bool splitter;
    /// <summary>
    /// -1 by default, so a belt without next has no following belt.
    /// </summary>
    public int next = -1;
    public List<float[][]> lanes = new();
    public List<float[]> exitPoints = new(), entryPoints = new();
    public List<bool> exitStates = new();
    public List<int> exitFilterTypes = new();
    public List<string> exitFilterItemIds = new();
}

class GroupData { public UpgradeType type; public List<LevelData> levels = new(); }

class LevelData { public int level; public string description; public List<ListenerData> server = new(), client = new(); }

class ListenerData { public string target, method; }

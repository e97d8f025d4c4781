// Stand-in for the game's own classes (global namespace), with only the members the plug-in reads.
// The host builds the world: it sets the singletons, places objects and links belts.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class ComputerProperty
{
    public string configId;
}

public class ComputerPropertyManager
{
    public static ComputerPropertyManager Instance { get; set; }
    public ComputerProperty ActiveProperty;
    public bool HasActiveProperty => ActiveProperty != null;
}

public class T_Warehouse
{
    public static T_Warehouse Instance { get; set; }
    public GameObject zoneTrigger;
}

public enum UpgradeType { FactorySize, WarehouseSize }

public class UpgradeTriggerLevelEntry
{
    public int level;
    public string description;
    public UnityEvent serverEvents = new();
    public UnityEvent clientEvents = new();
}

public class UpgradeTriggerGroup
{
    public UpgradeType upgradeType;
    public List<UpgradeTriggerLevelEntry> levels = new();
}

public class UpgradeManager
{
    public static UpgradeManager Instance { get; set; }
    public List<UpgradeTriggerGroup> triggerGroups = new();
    public Dictionary<UpgradeType, int> upgradeLevels = new();

    public int GetUpgradeLevel(UpgradeType type) => upgradeLevels.TryGetValue(type, out var l) ? l : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryStartInitialTriggerRoutine() => InitialTriggerRoutine();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitialTriggerRoutine() => ServerFireInitialServerTriggers();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerFireInitialServerTriggers()
    {
        foreach (var group in triggerGroups.ToList())
            ServerFireUpgradeTrigger(group.upgradeType, GetUpgradeLevel(group.upgradeType));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerFireUpgradeTrigger(UpgradeType type, int level)
    {
        var group = FindTriggerGroup(type);
        if (group != null) FindLevelEntry(group, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public UpgradeTriggerGroup FindTriggerGroup(UpgradeType type) => triggerGroups.FirstOrDefault(g => g.upgradeType == type);

    // The entry with the highest level not above `level`, or null.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public UpgradeTriggerLevelEntry FindLevelEntry(UpgradeTriggerGroup group, int level) =>
        group.levels.Where(e => e.level <= level).OrderByDescending(e => e.level).FirstOrDefault();
}

public class BuildingItemSO
{
    public string buildingId;
    public string GetBuildingID() => buildingId;
}

public class BuildingObject : MonoBehaviour
{
    public bool IsPlaced;
    public string UniqueBuildingId;
    public BuildingItemSO buildingItemSO;
    public uint TargetSocketNetId;
}

public class T_ConveyorBelt : MonoBehaviour
{
    public static List<T_ConveyorBelt> AllBelts = new();

    public string SaveID;
    public bool IsSplitter;
    public T_ConveyorBelt nextBelt;
    public List<(Vector3 start, Vector3 end)> lanes = new();
    public Transform[] exitPoints, entryPoints;
    public List<bool> exitStates = new();
    public List<int> exitFilterTypes = new();
    public List<string> exitFilterItemIds = new();

    public int GetLaneCount() => lanes.Count;
    public Vector3 GetPointWorld(int lane, float t) => Vector3.Lerp(lanes[lane].start, lanes[lane].end, t);
    public bool HasNextBelt() => nextBelt != null;
    public T_ConveyorBelt GetNextBelt() => nextBelt;
    public bool HasPreviousBelts() => GetPreviousBelts().Count > 0;
    public List<T_ConveyorBelt> GetPreviousBelts() => AllBelts.Where(b => b != null && b.nextBelt == this).ToList();
}

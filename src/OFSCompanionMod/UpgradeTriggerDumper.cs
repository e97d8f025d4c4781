namespace OFSCompanionMod;

// =====================================================================
// F6 UPGRADE-TRIGGER DUMP (diagnostic)
//
// Logs every level entry of every UpgradeManager trigger group with the
// listeners of its server and client events. Writes no file.
// =====================================================================

public static class UpgradeTriggerDumper
{
    /// <summary>
    /// Unlike the capture patch, this lists every level entry, not just the matched one.
    /// </summary>
    public static void Dump()
    {
        var um = UpgradeManager.Instance;
        // The instance is null until the game creates the manager.
        if (um == null)
        {
            Plugin.Log.LogWarning("F6 pressed but UpgradeManager.Instance is null -- nothing to dump yet.");
            return;
        }

        foreach (var group in um.triggerGroups)
        {
            // A group with no levels logs nothing.
            foreach (var entry in group.levels)
            {
                Plugin.Log.LogInfo($"[TriggerDump] upgradeType={group.upgradeType} level={entry.level} desc={entry.description}"
                    + $" | serverEvents: {FindLevelEntry_CapturePatch.DescribeEvent(entry.serverEvents)}"
                    + $" | clientEvents: {FindLevelEntry_CapturePatch.DescribeEvent(entry.clientEvents)}");
            }
        }
    }
}

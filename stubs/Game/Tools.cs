// Stand-in for the game's tools: ToolItem, ToolItemManager, ManagerSingleton and GlobalSettings.Gameplay.
using System.Collections.Generic;
using UnityEngine;

public sealed class ToolItem : ScriptableObject
{
    public bool IsEquipped;
    public Data SavedData = new Data();
    /// <summary>Host lever: how much ammo the tool holds when full; 0 for a tool without storage.</summary>
    public int storageAmount;

    public sealed class Data
    {
        public int AmountLeft;
    }
}

public class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
{
    /// <summary>Null until the manager exists.</summary>
    public static T Instance => FindFirstObjectByType<T>(FindObjectsInactive.Include);
}

public sealed class ToolItemManager : ManagerSingleton<ToolItemManager>
{
    /// <summary>Host lever: the tools the game knows.</summary>
    public readonly List<ToolItem> tools = new List<ToolItem>();

    public static ToolItem GetToolByName(string name) => Instance ? Instance.tools.Find(tool => tool.name == name) : null;

    public static int GetToolStorageAmount(ToolItem tool) => tool.storageAmount;
}

public static class GlobalSettings
{
    public static class Gameplay
    {
        public static ToolItem LavaBellTool = new ToolItem { name = "Lava Bell" };
        public static ToolItem MaggotCharm = new ToolItem { name = "Maggot Charm" };
    }
}

// Stand-in for the game's HUD components: HudCanvas, SilkSpool, HealthSpecialHealIndicator, BindOrbHudFrame, HudGlobalHide, ToolHudIcon, EventRegister and EventRegisterEvents.
/*
 * Markers, apart from the tool icon, which raises Updated in the frame where its tool or that
 * tool's ammo is seen to change, and the event register, whose hash codes stand for event names.
 */
using System;
using UnityEngine;

public sealed class HudCanvas : MonoBehaviour
{
}

public sealed class SilkSpool : MonoBehaviour
{
}

public sealed class HealthSpecialHealIndicator : MonoBehaviour
{
}

public sealed class BindOrbHudFrame : MonoBehaviour
{
}

public sealed class HudGlobalHide : MonoBehaviour
{
}

public sealed class ToolHudIcon : MonoBehaviour
{
    private ToolItem shownTool;
    private int shownAmount;

    public ToolItem CurrentTool;

    public event Action Updated;

    private void Update()
    {
        int amount = CurrentTool && CurrentTool.SavedData != null ? CurrentTool.SavedData.AmountLeft : 0;
        if (shownTool == CurrentTool && shownAmount == amount) return;
        shownTool = CurrentTool;
        shownAmount = amount;
        Updated?.Invoke();
    }
}

public sealed class EventRegister : MonoBehaviour
{
    public string SubscribedEvent;

    public static int GetEventHashCode(string eventName) => eventName.GetHashCode();
}

public static class EventRegisterEvents
{
    public static readonly int LavaBellUsed = EventRegister.GetEventHashCode("LAVA BELL USED");
    public static readonly int MaggotCheck = EventRegister.GetEventHashCode("MAGGOT CHECK");
}

/*
 * Recomputes three used-this-fight flags on every Tick from the hero, PlayerData and equipped
 * tools, only reading game state. The Reserve Bind tool is looked up on each Tick until it is
 * found, and its PlayMaker bool is searched again only when a different hero is passed in.
 */
using HutongGames.PlayMaker;

namespace HideHudSilksong;

/// <summary>
/// "Used this battle" states for passive charge tools (Lava Bell, Maggot Charm, Reserve Bind).
/// Reads only.
/// </summary>
public sealed class PassiveToolSensor
{
    private const string ReserveBindToolName = "Reserve Bind";
    private const string ReserveBindUsedVariable = "Used Reserve Bind";

    public bool LavaBellUsed { get; private set; }
    public bool MaggotCharmUsed { get; private set; }
    public bool ReserveBindUsed { get; private set; }

    private ToolItem reserveBindTool;
    private HeroController fsmOwner;
    private FsmBool reserveBindUsed;
    /// <summary>
    /// Limits the missing-tool warning to one log; it is set only once the tool manager exists, so
    /// lookups made before that stay silent.
    /// </summary>
    private bool warnedTool;

    public void Tick(HeroController hero)
    {
        // Lava Bell counts as used when it is equipped but no longer active.
        LavaBellUsed = GlobalSettings.Gameplay.LavaBellTool.IsEquipped && !hero.IsLavaBellActive();

        PlayerData pd = PlayerData.instance;
        MaggotCharmUsed = GlobalSettings.Gameplay.MaggotCharm.IsEquipped &&
                          pd != null && pd.MaggotCharmHits > 0;

        // Short-circuit order matters: the tool must resolve before IsEquipped is read, and the
        // FSM flag is read only when the tool is equipped.
        ReserveBindUsed = ResolveReserveBindTool() && reserveBindTool.IsEquipped &&
                          ReadReserveBindFlag(hero);
    }

    private bool ResolveReserveBindTool()
    {
        if (reserveBindTool) return true;
        reserveBindTool = ToolItemManager.GetToolByName(ReserveBindToolName);
        if (!reserveBindTool && !warnedTool && ManagerSingleton<ToolItemManager>.Instance)
        {
            warnedTool = true;
            HideHudPlugin.Log.LogWarning(
                "Tool '" + ReserveBindToolName + "' not found (game update?). Reserve Bind icon now follows combat visibility only.");
        }
        return reserveBindTool;
    }

    private bool ReadReserveBindFlag(HeroController hero)
    {
        // A new hero reruns the search; a missing bool is warned about once per hero, and reads
        // then return false.
        if (fsmOwner != hero)
        {
            fsmOwner = hero;
            reserveBindUsed = null;
            foreach (PlayMakerFSM fsm in hero.GetComponents<PlayMakerFSM>())
            {
                reserveBindUsed = fsm.FsmVariables.FindFsmBool(ReserveBindUsedVariable);
                if (reserveBindUsed != null) break;
            }
            if (reserveBindUsed == null)
                HideHudPlugin.Log.LogWarning(
                    "FSM bool '" + ReserveBindUsedVariable + "' not found on the hero (game update?). Reserve Bind icon now follows combat visibility only.");
        }
        return reserveBindUsed != null && reserveBindUsed.Value;
    }
}

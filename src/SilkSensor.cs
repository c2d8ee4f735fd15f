/*
 * Reports the player's silk as a change stamp plus a fill fraction; the read fails only while no
 * PlayerData instance exists.
 */
using UnityEngine;

namespace HideHudSilksong;

/// <summary>Silk count and capacity, both read from PlayerData.</summary>
public sealed class SilkSensor : ResourceSensor
{
    public SilkSensor(PluginConfig.ElementConfig cfg) : base(cfg) { }

    protected override bool TryRead(out long stamp, out float fraction)
    {
        stamp = 0;
        fraction = 1f;

        PlayerData data = PlayerData.instance;
        if (data == null) return false;

        int capMax = data.CurrentSilkMax;

        // Pack both values into one stamp.
        stamp = (long)data.silk * 1_000_000 + capMax;
        // With silk 7 and a maximum of 10, the stamp is 7000010 and the fraction 0.7; a zero
        // maximum reports full.
        fraction = capMax > 0 ? Mathf.Clamp01(data.silk / (float)capMax) : 1f;
        return true;
    }
}

/*
 * Totals remaining and capacity over every equipped tool icon that has storage, producing a
 * hash-style stamp and an overall fill fraction. The first exception during a read sets a flag,
 * and every later read then returns false without trying again.
 */
using UnityEngine;

namespace HideHudSilksong;

/// <summary>
/// Ammo of equipped tools: sums remaining/capacity across all
/// equipped tool icons, so multiple different tools are all accounted for.
/// Wraps the read in try/catch: game hotfixes can change these members and must not throw
/// out of Unity callbacks or event handlers. On failure the sensor goes passive-only.
/// </summary>
public sealed class ToolAmmoSensor : ResourceSensor
{
    private readonly HudElementRegistry registry;
    private bool degraded;

    public ToolAmmoSensor(PluginConfig.ElementConfig cfg, HudElementRegistry registry) : base(cfg)
    {
        this.registry = registry;
    }

    protected override bool TryRead(out long stamp, out float fraction)
    {
        stamp = 0;
        fraction = 1f;
        if (degraded) return false;
        try
        {
            // Seeds a rolling hash with multiplier 31, so the stamp changes when any tool's
            // remaining or capacity changes, taken in icon order.
            long hash = 17;
            int remaining = 0, capacity = 0;
            bool any = false;
            foreach (ToolHudIcon icon in registry.ToolIcons)
            {
                if (!icon) continue;
                ToolItem tool = icon.CurrentTool;
                if (tool == null) continue;
                int cap = ToolItemManager.GetToolStorageAmount(tool);
                // Tools with no storage capacity are skipped, so they affect neither the stamp nor
                // the fraction.
                if (cap <= 0) continue;
                int rem = tool.SavedData.AmountLeft;
                hash = hash * 31 + rem;
                hash = hash * 31 + cap;
                remaining += rem;
                capacity += cap;
                any = true;
            }
            // Having no ammo tools equipped still counts as a successful read, giving stamp 0 and
            // a full fraction.
            if (!any)
            {
                stamp = 0;
                fraction = 1f;
                return true;
            }
            stamp = hash;
            // Two tools at 3 of 5 and 1 of 5 give 4 of 10, so the fraction is 0.4.
            fraction = capacity > 0 ? Mathf.Clamp01(remaining / (float)capacity) : 1f;
            return true;
        }
        catch (System.Exception ex)
        {
            degraded = true;
            HideHudPlugin.Log.LogWarning(
                "Tool ammo tracking disabled (game API mismatch?): " + ex.GetType().Name + ": " + ex.Message +
                ". Tools element now follows combat visibility only.");
            return false;
        }
    }
}

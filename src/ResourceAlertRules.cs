/*
 * Turns a polled resource reading into a show or hide decision. Each subclass's TryRead packs the
 * watched values into one comparable stamp and reports the fill fraction. Tick compares each stamp
 * with the previous one and records the time of any difference. It then sets ShouldShow when the
 * value is under the threshold or changed within the linger window.
 */
using UnityEngine;

namespace HideHudSilksong;

/// <summary>
/// Plugin-local value-change detector for one resource family.
/// Each family owns its own instance so a silk change never reveals the
/// health masks, and vice versa.
/// </summary>
public abstract class ResourceSensor
{
    private readonly PluginConfig.ElementConfig cfg;
    private long lastStamp;
    private bool hasBaseline;

    // A value change the mod causes itself must NOT reveal the element it
    // hides. Expires on its own after the given window.
    private float absorbUntil;

    /// <summary>
    /// Negative infinity makes now minus this infinite, so recentChange stays false until a real
    /// change.
    /// </summary>
    private float lastChangeTime = float.NegativeInfinity;

    protected ResourceSensor(PluginConfig.ElementConfig cfg) => this.cfg = cfg;

    protected abstract bool TryRead(out long stamp, out float fraction);

    /// <summary>Whether the element should currently be shown for this family.</summary>
    public bool ShouldShow { get; private set; }

    /// <summary>
    /// Takes effect at the next Tick, showing the element for ChangeLinger seconds from now.
    /// </summary>
    public void ForceReveal() => lastChangeTime = Time.time;

    /// <summary>Ignore value changes (any direction) for a short window — for
    /// mod-initiated writes, where a genuine change in the same moment is an
    /// edge case not worth guarding.</summary>
    public void AbsorbChangesFor(float seconds) => absorbUntil = Time.unscaledTime + seconds;

    public void Reset()
    {
        // The next reading only sets the baseline, so a jump across a reset does not reveal
        // anything.
        hasBaseline = false;
        lastChangeTime = float.NegativeInfinity;
    }

    /// <summary>Recomputes <see cref="ShouldShow"/>; call at a fixed rate.</summary>
    public void Tick()
    {
        if (!TryRead(out long stamp, out float fraction))
        {
            // The baseline is kept, so the next successful read is compared with the last good
            // stamp.
            ShouldShow = false;
            return;
        }

        float now = Time.time;

        // The change time uses scaled time, while the absorb window uses unscaled time.
        if (hasBaseline && stamp != lastStamp && Time.unscaledTime >= absorbUntil)
        {
            // Damage and gains both count as "a change" here.
            lastChangeTime = now;
        }

        hasBaseline = true;
        lastStamp = stamp;

        bool belowThreshold = fraction * 100f < cfg.AlwaysShowBelowPercent.Value;
        // For example, with a linger of 5 and a change at t=10, the element is still shown at
        // t=15, because the test is <=, and hidden at t=15.1.
        bool recentChange = now - lastChangeTime <= cfg.ChangeLinger.Value;

        ShouldShow = belowThreshold || recentChange;
    }
}

/// <summary>Health change = any change of health, blue health or maximum health.</summary>
public sealed class HealthSensor : ResourceSensor
{
    public HealthSensor(PluginConfig.ElementConfig cfg) : base(cfg) { }

    protected override bool TryRead(out long stamp, out float fraction)
    {
        stamp = 0L;
        fraction = 1f;

        PlayerData player = PlayerData.instance;

        if (player == null)
        {
            return false;
        }

        // For example, health 5, blue 2 and max 9 give 5002009. Each field keeps its own digits
        // while blue health and max stay under 1000.
        int currentMax = player.CurrentMaxHealth;

        // Blue health is part of the stamp, so gaining or losing it counts
        // as a change too.
        stamp = player.health * 1000000L + player.healthBlue * 1000L + currentMax;
        // A maximum of 0 reads as full, so it never trips the threshold.
        fraction = currentMax > 0 ? Mathf.Clamp01((float)player.health / currentMax) : 1f;
        return true;
    }
}

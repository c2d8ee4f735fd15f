/*
 * Declares every setting as a BepInEx ConfigEntry bound in the constructor, under numbered section
 * names. Float settings carry AcceptableValueRange bounds that limit what the file and editor
 * accept. Health, Silk and Tools share one ElementConfig shape with a manage switch, a low-value
 * threshold and a change linger. Each family is built with its own section, default threshold and
 * wording.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace HideHudSilksong;

/// <summary>
/// All gameplay settings. Written to BepInEx/config/&lt;guid&gt;.cfg and
/// editable with BepInEx ConfigurationManager.
/// </summary>
public sealed class PluginConfig
{
    public readonly ConfigEntry<bool> Enabled;
    public readonly ConfigEntry<float> FadeOutSeconds;
    public readonly ConfigEntry<float> FadeInSeconds;
    public readonly ConfigEntry<float> HiddenAlpha;
    public readonly ConfigEntry<KeyboardShortcut> ForceShowKey;
    public readonly ConfigEntry<KeyboardShortcut> DumpHierarchyKey;

    /// <summary>
    /// Some keys differ from their field names: ExitLingerSeconds for this one and
    /// EnemyScanIntervalSeconds for the scan interval. BepInEx looks values up by section and key,
    /// so renaming a key drops the saved value.
    /// </summary>
    public readonly ConfigEntry<float> CombatExitLinger;
    public readonly ConfigEntry<float> ProximityRadius;
    public readonly ConfigEntry<float> MaxEnemyZOffset;
    public readonly ConfigEntry<bool> RequireThreatCapability;
    public readonly ConfigEntry<bool> RequireLineOfSight;
    public readonly ConfigEntry<bool> RequireOnScreen;
    public readonly ConfigEntry<float> OnScreenPadding;
    public readonly ConfigEntry<bool> UseAggroDetection;
    public readonly ConfigEntry<float> AggroRadius;
    public readonly ConfigEntry<bool> HoldDuringArenas;
    public readonly ConfigEntry<float> ArenaMaxDistance;
    public readonly ConfigEntry<float> EnemyScanInterval;
    public readonly ConfigEntry<bool> LogCombatTriggers;

    public readonly ElementConfig Health;
    public readonly ElementConfig Silk;
    public readonly ElementConfig Tools;

    public readonly ConfigEntry<bool> ManagePassiveTools;
    public readonly ConfigEntry<bool> ShowPassiveToolsWhenUsed;

    public readonly ConfigEntry<bool> ManageUnknownElements;

    public PluginConfig(ConfigFile file)
    {
        // General
        Enabled = file.Bind("1. General", "Enabled", true,
            "Master switch. Disabling restores the vanilla always-on HUD.");

        // Fade-out may run up to 3 seconds, while fade-in is capped at 2 and defaults to under a
        // third of the fade-out.
        FadeOutSeconds = file.Bind("1. General", "FadeOutSeconds", 0.5f,
            new ConfigDescription("Duration of the fade-out animation when an element hides.",
                new AcceptableValueRange<float>(0f, 3f)));

        FadeInSeconds = file.Bind("1. General", "FadeInSeconds", 0.15f,
            new ConfigDescription("Duration of the fade-in animation when an element reveals. Keep short so danger is visible immediately.",
                new AcceptableValueRange<float>(0f, 2f)));

        // The opacity of hidden elements runs from 0 to 1. For example, 0.15 leaves them at 15%
        // opacity instead of fully invisible.
        HiddenAlpha = file.Bind("1. General", "HiddenAlpha", 0f,
            new ConfigDescription("Opacity of hidden elements. 0 = fully invisible, 0.15 = faint ghost.",
                new AcceptableValueRange<float>(0f, 1f)));

        // The defaults are single keys with no modifiers, F10 here and F9 for the dump.
        ForceShowKey = file.Bind("1. General", "ForceShowKey",
            new KeyboardShortcut(KeyCode.F10),
            "Toggle a manual override that keeps the whole HUD visible.");

        DumpHierarchyKey = file.Bind("1. General", "DumpHierarchyKey",
            new KeyboardShortcut(KeyCode.F9),
            "Dump the HUD GameObject hierarchy to the BepInEx log (troubleshooting element discovery).");

        // Combat
        CombatExitLinger = file.Bind("2. Combat", "ExitLingerSeconds", 5f,
            new ConfigDescription("How long the HUD stays fully visible after the last combat signal (enemy nearby, aggro, damage taken).",
                new AcceptableValueRange<float>(0f, 30f)));

        // Range 5 to 100 world units, default 25.
        ProximityRadius = file.Bind("2. Combat", "ProximityRadius", 25f,
            new ConfigDescription("World-space radius around Hornet within which any living enemy counts as combat (~25 is roughly one screen).",
                new AcceptableValueRange<float>(5f, 100f)));

        // Accepts 0.5 to 50 units of depth away from the player's plane.
        MaxEnemyZOffset = file.Bind("2. Combat", "MaxEnemyZOffset", 3f,
            new ConfigDescription("Enemies whose Z position is further than this from Hornet's plane are ignored (background/foreground decoration enemies that cannot interact with you).",
                new AcceptableValueRange<float>(0.5f, 50f)));

        RequireThreatCapability = file.Bind("2. Combat", "RequireThreatCapability", true,
            "Ignore HealthManager entities that have neither a DamageHero component nor an AlertRange (ambient/decorative creatures like background fauna that cannot hurt or notice Hornet, e.g. mites, birds, breakable pottery). Disable if a real threat is being missed.");

        RequireLineOfSight = file.Bind("2. Combat", "RequireLineOfSight", true,
            "For the plain proximity check, ignore enemies with terrain blocking a direct line to Hornet (same technique the game's own AlertRange uses). Prevents enemies in an adjacent room or behind scenery from holding the HUD visible. Disable if this ever misses a real nearby threat.");

        RequireOnScreen = file.Bind("2. Combat", "RequireOnScreen", true,
            "For the plain proximity check, ignore enemies that are outside the main camera's viewport (e.g. above/below the visible room, out of sight). Aggro detection is unaffected and can still catch a threat that noticed Hornet from off-screen. Disable to fall back to pure world-space radius.");

        // A fraction of screen size: 0.15 widens the counted area by 15% of the screen beyond each
        // edge.
        OnScreenPadding = file.Bind("2. Combat", "OnScreenPadding", 0.15f,
            new ConfigDescription("Extra margin around the camera viewport (as a fraction of screen size) within which an enemy still counts as on-screen. Avoids flicker right at the edge.",
                new AcceptableValueRange<float>(0f, 1f)));

        UseAggroDetection = file.Bind("2. Combat", "UseAggroDetection", true,
            "Also count enemies beyond the radius whose AlertRange reports Hornet detected (hybrid Elden-Ring-style trigger).");

        // Range 10 to 200, default 60; the proximity radius has its own range of 5 to 100.
        AggroRadius = file.Bind("2. Combat", "AggroRadius", 60f,
            new ConfigDescription("Maximum distance at which an aggroed enemy still counts as combat. Prevents area-wide AlertRange triggers from keeping the HUD visible across an entire zone.",
                new AcceptableValueRange<float>(10f, 200f)));

        HoldDuringArenas = file.Bind("2. Combat", "HoldDuringArenas", true,
            "Keep the HUD visible for the entire duration of arena / battle-gate encounters, ignoring the exit linger.");

        // Range 20 to 300 units, default 100.
        ArenaMaxDistance = file.Bind("2. Combat", "ArenaMaxDistance", 100f,
            new ConfigDescription("An in-progress arena only holds the HUD while Hornet is within this distance of it (guards against stuck battle controllers in large scenes).",
                new AcceptableValueRange<float>(20f, 300f)));

        // Range 0.05 to 2 seconds; the default of 0.25 means four scans per second.
        EnemyScanInterval = file.Bind("2. Combat", "EnemyScanIntervalSeconds", 0.25f,
            new ConfigDescription("How often the enemy list is scanned. Lower = more responsive, higher = cheaper.",
                new AcceptableValueRange<float>(0.05f, 2f)));

        // Resources
        Health = new ElementConfig(file, "3. Health", 50f, "health masks");
        // Default thresholds are 50% for health, 25% for silk and 0 for tools. Because
        // ResourceSensor tests strictly below, no fraction of zero or more ever falls under 0.
        Silk = new ElementConfig(file, "4. Silk", 25f, "silk spool");
        Tools = new ElementConfig(file, "5. Tools", 0f, "tool ammo");

        // Bound in the same section as the Tools ElementConfig; the keys differ, so the entries
        // stay separate.
        ManagePassiveTools = file.Bind("5. Tools", "ManagePassiveTools", true,
            "Auto-hide the Magma Bell, Wreath of Purity and Reserve Bind icons. When false they are left fully visible at all times.");

        ShowPassiveToolsWhenUsed = file.Bind("5. Tools", "ShowPassiveToolsWhenUsed", true,
            "Keep each of those icons visible while it is not full (Magma Bell recharging, Wreath of Purity hit, Reserve Bind spent). It hides again once refilled.");

        // Advanced
        ManageUnknownElements = file.Bind("6. Advanced", "ManageUnknownElements", false,
            "Also auto-hide HUD elements the mod could not classify (listed in the log at startup). They then follow combat visibility only.");

        // Filed under Advanced even though its field is declared with the combat settings.
        LogCombatTriggers = file.Bind("6. Advanced", "LogCombatTriggers", false,
            "Log which enemy/arena starts and ends combat visibility (troubleshooting a HUD that stays visible).");
    }

    /// <summary>
    /// Config block shared by each "change out of combat" resource family.
    /// </summary>
    public sealed class ElementConfig
    {
        /// <summary>
        /// The three entries read by ResourceSensor.Tick for one family.
        /// </summary>
        public readonly ConfigEntry<bool> Manage;
        public readonly ConfigEntry<float> AlwaysShowBelowPercent;
        public readonly ConfigEntry<float> ChangeLinger;

        /// <summary>
        /// Internal, so only this assembly builds these. The what text is spliced into all three
        /// descriptions.
        /// </summary>
        internal ElementConfig(ConfigFile file, string section, float defaultThreshold, string what)
        {
            Manage = file.Bind(section, "Manage", true,
                "Auto-hide the " + what + ". When false the element is left fully visible at all times.");

            // Compared as a percentage of the current maximum. For example, at 50 with 4 of 9
            // health, 44.4 < 50, so the element stays shown.
            AlwaysShowBelowPercent = file.Bind(section, "AlwaysShowBelowPercent", defaultThreshold,
                new ConfigDescription(
                    "While the " + what + " value is below this percentage of its current maximum, the element stays visible permanently.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // All three families share the default of 5 seconds and the range of 0 to 30.
            ChangeLinger = file.Bind(section, "ChangeLingerSeconds", 5f,
                new ConfigDescription(
                    "When the " + what + " value changes (and is above the threshold), reveal the element and keep it visible this many seconds.",
                    new AcceptableValueRange<float>(0f, 30f)));
        }
    }
}

/*
 * Locates the on-screen pieces of the status display and sorts them into seven HudElement groups,
 * each holding the top transforms whose subtrees belong to that group alone. Tick runs every
 * frame. It returns at once while the health and silk roots and every tool icon are still alive,
 * and otherwise calls TryResolve at most once every two unscaled seconds. TryResolve anchors on
 * game components rather than names and claims subtrees in a fixed order: silk, health, tools, the
 * three passive icons, then everything left. Each earlier group's roots keep later groups from
 * overlapping it. It also hooks each tool icon's Updated event to Tools.RequestRescan, and
 * Shutdown or the next resolve removes those hooks.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace HideHudSilksong;

/// <summary>
/// Resolves the game's HUD elements and exposes them as named groups of
/// transforms. Re-resolves when its roots disappear and is safe to call
/// every frame.
/// </summary>
public sealed class HudElementRegistry
{
    /// <summary>
    /// Matched against SubscribedEvent as a raw string, while the other two passive icons are
    /// matched through event hash codes.
    /// </summary>
    private const string ReserveBindUsedEvent = "RESERVE BIND USED";

    private readonly ManualLogSource log;

    /// <summary>
    /// Each group object lives as long as the registry, and a resolve only replaces the roots
    /// inside it, so callers may keep these references across resolves.
    /// </summary>
    public readonly HudElement Health = new HudElement("Health");
    public readonly HudElement Silk = new HudElement("Silk");
    public readonly HudElement Tools = new HudElement("Tools");
    public readonly HudElement Others = new HudElement("Others");
    public readonly HudElement LavaBell = new HudElement("Magma Bell");
    public readonly HudElement MaggotCharm = new HudElement("Wreath of Purity");
    public readonly HudElement ReserveBind = new HudElement("Reserve Bind");

    /// <summary>All ToolHudIcons (crest ability + tools), for per-tool resources.</summary>
    public readonly List<ToolHudIcon> ToolIcons = [];

    private readonly List<ToolHudIcon> subscribedIcons = [];
    /// <summary>
    /// Created once in the constructor so every += and -= uses the same delegate, which routes any
    /// tool icon update to a rescan of the Tools group.
    /// </summary>
    private readonly System.Action toolIconUpdatedHandler;

    public HudElementRegistry(ManualLogSource log)
    {
        this.log = log;
        toolIconUpdatedHandler = Tools.RequestRescan;
    }

    public Transform HudRoot { get; private set; }
    public bool Resolved { get; private set; }

    /// <summary>
    /// Yields the same seven objects in the same order on every enumeration.
    /// </summary>
    public IEnumerable<HudElement> AllElements()
    {
        yield return Health;
        yield return Silk;
        yield return Tools;
        yield return Others;
        yield return LavaBell;
        yield return MaggotCharm;
        yield return ReserveBind;
    }

    /// <summary>
    /// Call when the owner goes away so that no tool icon keeps this registry's handler attached.
    /// </summary>
    public void Shutdown()
    {
        UnsubscribeToolIcons();
    }

    /// <summary>Undo every tool-icon subscription made by a resolve.</summary>
    private void UnsubscribeToolIcons()
    {
        for (int i = 0; i < subscribedIcons.Count; i++)
        {
            // Unity's null check skips icons destroyed since they were subscribed.
            if (subscribedIcons[i] != null)
            {
                subscribedIcons[i].Updated -= toolIconUpdatedHandler;
            }
        }

        subscribedIcons.Clear();
    }

    /// <summary>
    /// Unscaled time before which Tick will not retry; it starts at zero, so the first Tick
    /// resolves immediately.
    /// </summary>
    private float nextAttempt;

    /// <summary>
    /// Lets the next Tick retry without waiting out the two seconds, but a resolved registry whose
    /// roots are all alive still returns early.
    /// </summary>
    public void Invalidate() => nextAttempt = 0f;

    /// <summary>
    /// (Re)discovery, retried at most every two seconds while the elements
    /// are not resolved or one of their roots has been destroyed.
    /// </summary>
    public void Tick()
    {
        // Steady state: every anchor alive and every per-tool icon still
        // alive.
        if (Resolved && Health.RootsAlive() && Silk.RootsAlive() && ToolIconsAlive())
        {
            return;
        }

        // Unscaled time keeps the retry pace going while the game is paused or slowed.
        if (Time.unscaledTime < nextAttempt)
        {
            return;
        }

        // The wait is set before the attempt, so a failed or partial resolve is not tried again
        // for two seconds.
        nextAttempt = Time.unscaledTime + 2f;
        TryResolve();
    }

    private bool ToolIconsAlive()
    {
        for (int i = 0; i < ToolIcons.Count; i++)
        {
            // Unity's null check is false once an icon is destroyed, which forces a fresh resolve.
            if (!ToolIcons[i])
            {
                return false;
            }
        }

        return true;
    }

    private void TryResolve()
    {
        // Cleared first so that any early return leaves the registry unresolved.
        Resolved = false;

        // The HudCanvas is preferred, with inactive objects included. Otherwise the root of the
        // silk spool's hierarchy is used, with the spool taken from GameCameras or found in the
        // scene.
        var hud = Object.FindFirstObjectByType<HudCanvas>(FindObjectsInactive.Include);

        var cameras = GameCameras.SilentInstance;
        SilkSpool spool = cameras ? cameras.silkSpool : null;

        if (!spool)
        {
            spool = Object.FindFirstObjectByType<SilkSpool>(FindObjectsInactive.Include);
        }

        HudRoot = hud
            ? hud.transform
            : spool
                ? spool.transform.root
                : null;

        // With no root found, every group keeps its previous roots and Tick retries after the
        // wait.
        if (HudRoot == null)
        {
            return;
        }

        // Old subscriptions are removed before the list is rebuilt, so an icon found again is not
        // subscribed twice.
        UnsubscribeToolIcons();
        ToolIcons.Clear();
        foreach (var icon in Object.FindObjectsByType<ToolHudIcon>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (icon.transform.IsChildOf(HudRoot))
            {
                ToolIcons.Add(icon);
                icon.Updated += toolIconUpdatedHandler;

                // Kept so UnsubscribeToolIcons can undo exactly these
                // subscriptions on the next resolve (and at shutdown).
                subscribedIcons.Add(icon);
            }
        }

        // One anchor per HealthSpecialHealIndicator under the HUD root.
        var healthAnchors = new List<Transform>();

        // Only indicators below HudRoot count as anchors; they also act as boundaries for the
        // crest and tool climbs.
        foreach (var indicator in Object.FindObjectsByType<HealthSpecialHealIndicator>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (indicator.transform.IsChildOf(HudRoot))
            {
                healthAnchors.Add(indicator.transform);
            }
        }

        // The crest icon, found through the bind orb frame.
        Transform crestRoot = null;
        // Only the first BindOrbHudFrame found is considered, and it is used only when it lies
        // below HudRoot.
        var bindOrbFrame = Object.FindFirstObjectByType<BindOrbHudFrame>(FindObjectsInactive.Include);

        if (bindOrbFrame && bindOrbFrame.transform.IsChildOf(HudRoot))
        {
            crestRoot = bindOrbFrame.transform;

            // Inside the spool: climb to the spool's direct child, unless
            // that child holds most of the spool's renderers.
            if (spool && crestRoot.IsChildOf(spool.transform) && crestRoot != spool.transform)
            {
                // Stops when the parent is the spool, so crestRoot becomes the spool's direct
                // child that contains the frame.
                while (crestRoot.parent != null && crestRoot.parent != spool.transform)
                {
                    crestRoot = crestRoot.parent;
                }

                int candidateRenderers = crestRoot.GetComponentsInChildren<Renderer>(true).Length;
                int spoolRenderers = spool.GetComponentsInChildren<Renderer>(true).Length;

                // A child holding more than half the spool's renderers is rejected. For example,
                // with 40 spool renderers a child with 21 gives 42 > 40 and falls back to the
                // frame itself, while a child with 20 gives 40 > 40, which is false, so it is
                // kept.
                if (candidateRenderers * 2 > spoolRenderers)
                {
                    log.LogWarning(
                        $"Crest candidate {GetPath(crestRoot)} holds {candidateRenderers}/{spoolRenderers} "
                        + "spool renderers; using the bind orb object itself instead.");
                    crestRoot = bindOrbFrame.transform;
                }
            }
            else
            {
                // Outside the spool, the climb continues while the parent contains no spool, tool
                // icon or health anchor.
                crestRoot = ClimbWhileExclusive(
                    crestRoot,
                    transform => SpoolOrToolOrAnchor(transform));
            }
        }

        // Also reached when the frame lies outside HudRoot. The search is breadth-first for a name
        // containing "crest" that contains no tool icon or health anchor.
        if (!crestRoot)
        {
            crestRoot = FindByNameFragment(
                HudRoot,
                ["crest"],
                transform => ToolOrAnchor(transform));
        }

        // A crest icon inside the spool is passed to Silk as its specific part.
        if (spool)
        {
            // Without a spool this block is skipped and Silk keeps the roots from an earlier
            // resolve.
            Transform[] silkSpecific = crestRoot && crestRoot.IsChildOf(spool.transform)
                ? [crestRoot]
                : null;
            Silk.SetRoots([spool.transform], silkSpecific);
        }

        // Never climb past the spool or a tool icon.
        var healthRoots = new HashSet<Transform>();

        // A HashSet, so anchors that climb to the same wrapper give a single root.
        foreach (var anchor in healthAnchors)
        {
            healthRoots.Add(ClimbWhileExclusive(anchor, transform => SpoolOrTool(transform)));
        }

        if (crestRoot)
        {
            // The crest root joins Health as well; when it lies inside the spool it is also Silk's
            // specific part.
            healthRoots.Add(crestRoot);
        }

        // Last resort: name-based discovery.
        if (healthRoots.Count == 0)
        {
            // Reached only when there are no anchors and no crest. The shallowest name match that
            // contains neither the spool nor a tool icon is used.
            Transform fallback = FindByNameFragment(
                HudRoot,
                ["health", "mask", "heart", "life"],
                transform => SpoolOrTool(transform));

            if (fallback != null)
            {
                healthRoots.Add(fallback);
                log.LogWarning("Health element resolved by NAME fallback: " + GetPath(fallback));
            }
        }

        // With no roots found, Health keeps its previous ones; if it has none, Resolved stays
        // false.
        if (healthRoots.Count > 0)
        {
            Health.SetRoots(healthRoots, null);
        }

        var toolRoots = new HashSet<Transform>();

        for (int i = 0; i < ToolIcons.Count; i++)
        {
            if (ToolIcons[i])
            {
                // The climb is blocked only by the spool, health anchors and Health's roots, so
                // several icons under one wrapper collapse into a single root.
                toolRoots.Add(ClimbWhileExclusive(
                    ToolIcons[i].transform,
                    transform => SpoolOrAnchor(transform) || Overlaps(transform, Health.Roots)));
            }
        }

        if (toolRoots.Count > 0)
        {
            Tools.SetRoots(toolRoots, null);
        }

        // Passive tool icons, identified by the event their EventRegister
        // subscribes to.
        Transform lavaBell = null;
        Transform wreathRoot = null;
        Transform reserveBindRoot = null;

        foreach (var register in Object.FindObjectsByType<EventRegister>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            var receiver = register.transform;

            if (!receiver.IsChildOf(HudRoot))
            {
                continue;
            }

            // Overlaps tests both directions, so a register inside a resource group, or one that
            // encloses it, is skipped.
            if (Overlaps(receiver, Silk.Roots) || Overlaps(receiver, Health.Roots) || Overlaps(receiver, Tools.Roots))
            {
                continue;
            }

            // If several registers match the same event, the last one enumerated wins, and
            // FindObjectsSortMode.None fixes no order.
            int eventCode = EventRegister.GetEventHashCode(register.SubscribedEvent);

            if (eventCode == EventRegisterEvents.LavaBellUsed)
            {
                lavaBell = receiver;
            }
            else if (eventCode == EventRegisterEvents.MaggotCheck)
            {
                wreathRoot = receiver;
            }
            else if (register.SubscribedEvent == ReserveBindUsedEvent)
            {
                reserveBindRoot = receiver;
            }
        }

        // Unlike the groups above, these are cleared when nothing is found, so an icon that has
        // disappeared stops being managed.
        SetSingleRoot(LavaBell, lavaBell);
        SetSingleRoot(MaggotCharm, wreathRoot);
        SetSingleRoot(ReserveBind, reserveBindRoot);

        // Every other HudGlobalHide under the HUD root that no element
        // above already covers.
        var otherRoots = new List<Transform>();

        // Catches anything left that carries HudGlobalHide and does not overlap any group claimed
        // above.
        foreach (var global in Object.FindObjectsByType<HudGlobalHide>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            var receiver = global.transform;

            if (!receiver.IsChildOf(HudRoot))
            {
                continue;
            }

            if (!Overlaps(receiver, Silk.Roots) && !Overlaps(receiver, Health.Roots)
                && !Overlaps(receiver, Tools.Roots) && !Overlaps(receiver, LavaBell.Roots)
                && !Overlaps(receiver, MaggotCharm.Roots) && !Overlaps(receiver, ReserveBind.Roots))
            {
                otherRoots.Add(receiver);
            }
        }

        // Always replaced, even with an empty list.
        Others.SetRoots(otherRoots, null);

        // Only silk and health decide resolution; missing tools or passive icons still count as
        // resolved.
        Resolved = Silk.HasRoots && Health.HasRoots;

        var sb = new StringBuilder("HUD element discovery:\n");
        sb.AppendLine($"  HudRoot: {GetPath(HudRoot)}");
        AppendGroup(sb, Silk);
        AppendGroup(sb, Health);
        AppendGroup(sb, Tools);
        AppendGroup(sb, Others);
        AppendGroup(sb, LavaBell);
        AppendGroup(sb, MaggotCharm);
        AppendGroup(sb, ReserveBind);
        sb.AppendLine("  Crest icon: " + (crestRoot ? GetPath(crestRoot) : "(not found — shares silk visibility)"));
        sb.Append($"  ToolHudIcons: {ToolIcons.Count}, resolved={Resolved}");

        if (Resolved)
        {
            log.LogInfo(sb.ToString());
        }
        else
        {
            log.LogWarning(sb + "\n  Discovery incomplete — will retry. "
                + "Press the dump key (default F9) in-game and share the log to fix resolvers.");
        }

        // These helpers capture spool, ToolIcons and healthAnchors from this resolve. IsChildOf is
        // also true for the transform itself, so each one tests whether t is, or encloses, the
        // object in question.
        bool ContainsSpool(Transform t) => spool && spool.transform.IsChildOf(t);

        bool ContainsToolIcon(Transform t)
        {
            for (int i = 0; i < ToolIcons.Count; i++)
            {
                if (ToolIcons[i] && ToolIcons[i].transform.IsChildOf(t))
                {
                    return true;
                }
            }

            return false;
        }

        bool ContainsHealthAnchor(Transform t)
        {
            for (int i = 0; i < healthAnchors.Count; i++)
            {
                if (healthAnchors[i] && healthAnchors[i].IsChildOf(t))
                {
                    return true;
                }
            }

            return false;
        }

        bool SpoolOrToolOrAnchor(Transform t) => ContainsSpool(t) || ContainsToolIcon(t) || ContainsHealthAnchor(t);

        bool ToolOrAnchor(Transform t) => ContainsToolIcon(t) || ContainsHealthAnchor(t);

        bool SpoolOrTool(Transform t) => ContainsSpool(t) || ContainsToolIcon(t);

        bool SpoolOrAnchor(Transform t) => ContainsSpool(t) || ContainsHealthAnchor(t);
    }

    private static void SetSingleRoot(HudElement element, Transform root)
    {
        if (root)
        {
            element.SetRoots([root], null);
        }
        else
        {
            element.ClearRoots();
        }
    }

    /// <summary>
    /// Climbs past wrappers without crossing a subsystem boundary or the
    /// HUD root, so the chosen root's subtree is drawn by nothing else.
    /// </summary>
    private Transform ClimbWhileExclusive(Transform start, System.Func<Transform, bool> parentForbidden)
    {
        // Returns start itself when its parent already fails the test. For example, with icon
        // under A under B under HudRoot, and B containing the spool, the climb ends at A.
        var current = start;

        while (current.parent != null && current.parent != HudRoot && !parentForbidden(current.parent))
        {
            current = current.parent;
        }

        return current;
    }

    /// <summary>
    /// Breadth-first, so the shallowest match wins. Root itself is never returned, and names are
    /// lower-cased, so fragments must be lower case. A forbidden match is skipped, but its children
    /// are still searched.
    /// </summary>
    private static Transform FindByNameFragment(Transform root, string[] fragments, System.Func<Transform, bool> forbidden)
    {
        var queue = new Queue<Transform>();
        queue.Enqueue(root);

        while (queue.Count > 0)
        {
            var transform = queue.Dequeue();

            if (transform != root)
            {
                var name = transform.name.ToLowerInvariant();

                for (int i = 0; i < fragments.Length; i++)
                {
                    if (name.Contains(fragments[i]) && !forbidden(transform))
                    {
                        return transform;
                    }
                }
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                queue.Enqueue(transform.GetChild(i));
            }
        }

        return null;
    }

    /// <summary>
    /// True when either transform is, or encloses, the other; destroyed roots are skipped.
    /// </summary>
    private static bool Overlaps(Transform t, IEnumerable<Transform> roots)
    {
        foreach (var root in roots)
        {
            if (root && (t.IsChildOf(root) || root.IsChildOf(t)))
            {
                return true;
            }
        }

        return false;
    }

    private static void AppendGroup(StringBuilder sb, HudElement e)
    {
        sb.Append("  " + e.Name + ": ");

        if (!e.HasRoots)
        {
            sb.AppendLine("(none)");
            return;
        }

        bool first = true;

        foreach (var root in e.Roots)
        {
            if (!first)
            {
                sb.Append(" | ");
            }

            sb.Append(GetPath(root));
            first = false;
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Prepends each ancestor's name up to the scene root, for example Canvas/Spool/Frame.
    /// </summary>
    public static string GetPath(Transform t)
    {
        if (!t)
        {
            return "(destroyed)";
        }

        var sb = new StringBuilder(t.name);
        var parent = t.parent;

        while (parent != null)
        {
            sb.Insert(0, parent.name + "/");
            parent = parent.parent;
        }

        return sb.ToString();
    }
}

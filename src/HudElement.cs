/*
 * Fades one HUD group by scaling the alpha of every supported renderer under its root transforms.
 * SetVisible only sets a target; Tick moves the current multiplier toward it using unscaled time.
 * While the group is below full alpha, Tick rescans the roots at most every 0.35 s and writes each
 * renderer's base alpha times the multiplier. Base alphas are kept in entries across rescans and
 * written back by RestoreNow when the group is fully visible again, when its roots change, or on
 * shutdown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HideHudSilksong
{
    /// <summary>
    /// One fadeable HUD group: collects the renderers under its roots and multiplies their alpha.
    /// </summary>
    public sealed class HudElement
    {
        /// <summary>
        /// Seconds between renderer rescans while faded, so new children under the roots are picked
        /// up.
        /// </summary>
        private const float RescanInterval = 0.35f;

        public readonly string Name;

        private float nextRescan;
        /// <summary>
        /// True once Apply has written alpha; it lets Tick skip RestoreNow on every frame where the
        /// group is fully visible.
        /// </summary>
        private bool touching;
        private readonly List<Transform> roots = new List<Transform>();
        /// <summary>
        /// Subtrees under these transforms are never faded, even when they sit inside a root.
        /// </summary>
        private readonly List<Transform> excluded = new List<Transform>();
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Scratch maps reused by Rescan: carryOver keeps existing entries, with their base alpha,
        /// for renderers that are still present.
        /// </summary>
        private readonly Dictionary<Component, Entry> carryOver = new Dictionary<Component, Entry>();
        /// <summary>
        /// Gives each component at most one entry, even when it sits under overlapping roots or
        /// matches two types. A TextMeshPro text is also a UI Graphic, so it is recorded once,
        /// under the Graphic kind.
        /// </summary>
        private readonly HashSet<Component> seen = new HashSet<Component>();
        /// <summary>
        /// current is the multiplier applied now and target is the value Tick moves toward; both at
        /// 1 means the group is untouched.
        /// </summary>
        private float current = 1f;
        private float target = 1f;

        public HudElement(string name)
        {
            Name = name;
        }

        public bool HasRoots => roots.Count > 0;

        /// <summary>
        /// Returns false if any root has been destroyed, because Unity's bool test treats destroyed
        /// objects as false.
        /// </summary>
        public bool RootsAlive()
        {
            if (roots.Count == 0) return false;
            for (int i = 0; i < roots.Count; i++)
                if (!roots[i]) return false;
            return true;
        }

        public IEnumerable<Transform> Roots => roots;

        public void SetRoots(IEnumerable<Transform> newRoots, IEnumerable<Transform> newExcluded = null)
        {
            // Restores first so renderers under the old roots are not left faded.
            RestoreNow();
            roots.Clear();
            excluded.Clear();
            foreach (Transform root in newRoots)
                if (root) roots.Add(root);
            if (newExcluded != null)
            {
                foreach (Transform ex in newExcluded)
                    if (ex) excluded.Add(ex);
            }
            // Forces a rescan on the next faded Tick.
            nextRescan = 0f;
        }

        public void ClearRoots()
        {
            // The excluded list is kept.
            RestoreNow();
            roots.Clear();
        }

        public void SetVisible(bool visible, float hiddenAlpha)
        {
            // Clamped so an out-of-range setting still gives an alpha between 0 and 1.
            target = visible ? 1f : Mathf.Clamp01(hiddenAlpha);
        }

        public void RequestRescan()
        {
            nextRescan = 0f;
        }

        public void Tick(float fadeInSeconds, float fadeOutSeconds)
        {
            if (roots.Count == 0) return;

            // Unscaled time keeps fades moving when the time scale is slowed or zero.
            float dt = Time.unscaledDeltaTime;
            // The rate covers the full 0-to-1 range per fade duration: with a 0.5 s fade-out and a
            // 0.02 s frame, the multiplier drops by 0.04 per frame. Durations under 0.01 s jump
            // straight to the target.
            if (target > current)
                current = fadeInSeconds < 0.01f ? target : Mathf.MoveTowards(current, target, dt / fadeInSeconds);
            else if (target < current)
                current = fadeOutSeconds < 0.01f ? target : Mathf.MoveTowards(current, target, dt / fadeOutSeconds);

            // Anything under 0.999 counts as faded; at or above it, the group is treated as fully
            // visible and the original alphas are restored.
            if (current < 0.999f)
            {
                if (Time.unscaledTime >= nextRescan)
                {
                    Rescan();
                    nextRescan = Time.unscaledTime + RescanInterval;
                }
                Apply(current);
                touching = true;
                return;
            }
            if (touching) RestoreNow();
        }

        /// <summary>
        /// Does what Tick does, but jumps without easing and forces a rescan.
        /// </summary>
        public void SnapNow()
        {
            if (roots.Count == 0) return;

            current = target;
            if (current < 0.999f)
            {
                Rescan();
                nextRescan = Time.unscaledTime + RescanInterval;
                Apply(current);
                touching = true;
                return;
            }
            if (touching) RestoreNow();
        }

        /// <summary>
        /// Writes back each base alpha, including any value adopted from the game, then drops the
        /// entries so the next fade captures fresh originals.
        /// </summary>
        public void RestoreNow()
        {
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (entry.Component) SetAlpha(entry.Component, entry.Kind, entry.BaseAlpha);
            }
            entries.Clear();
            current = 1f;
            touching = false;
            // Makes the next fade rescan immediately.
            nextRescan = 0f;
        }

        private void Rescan()
        {
            seen.Clear();
            carryOver.Clear();
            // Only live components are carried over, so entries for destroyed renderers disappear
            // here.
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Component) carryOver[entries[i].Component] = entries[i];
            }
            entries.Clear();

            for (int i = 0; i < roots.Count; i++)
            {
                Transform root = roots[i];
                if (!root) continue;
                Collect<SpriteRenderer>(root, Kind.Sprite);
                Collect<tk2dBaseSprite>(root, Kind.Tk2dSprite);
                Collect<tk2dTextMesh>(root, Kind.Tk2dText);
                Collect<UnityEngine.UI.Graphic>(root, Kind.Graphic);
                Collect<TMPro.TMP_Text>(root, Kind.Tmp);
                Collect<TMProOld.TMP_Text>(root, Kind.TmpOld);
            }

            // A renderer that has left the roots gets its base alpha back before its entry goes.
            foreach (var pair in carryOver)
            {
                if (!seen.Contains(pair.Key)) SetAlpha(pair.Key, pair.Value.Kind, pair.Value.BaseAlpha);
            }
        }

        private void Collect<T>(Transform root, Kind kind) where T : Component
        {
            foreach (T component in root.GetComponentsInChildren<T>(true))
            {
                if (IsExcluded(component.transform) || !seen.Add(component)) continue;

                Entry previous;
                if (carryOver.TryGetValue(component, out previous))
                {
                    entries.Add(previous);
                }
                else
                {
                    // A new renderer takes its current alpha as its base, so a renderer that
                    // appears mid-fade is scaled from that value.
                    float alpha = GetAlpha(component, kind);
                    entries.Add(new Entry { Component = component, Kind = kind, BaseAlpha = alpha, LastApplied = alpha });
                }
            }
        }

        private bool IsExcluded(Transform t)
        {
            for (int i = 0; i < excluded.Count; i++)
            {
                // IsChildOf is also true for the transform itself, so an excluded transform is
                // skipped along with its children.
                if (excluded[i] && t.IsChildOf(excluded[i])) return true;
            }
            return false;
        }

        private void Apply(float multiplier)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (!entry.Component) continue;

                // The game changed the alpha itself since we last wrote it: adopt it as the new base.
                float live = GetAlpha(entry.Component, entry.Kind);
                // A gap of up to 0.004 counts as this class's own write. For example, with base 1
                // and multiplier 0.3, the class writes 0.3; if the game then sets 0.5, the 0.2 gap
                // exceeds the tolerance, so 0.5 becomes the base and 0.15 is written.
                if (Mathf.Abs(live - entry.LastApplied) > 0.004f) entry.BaseAlpha = live;

                float applied = entry.BaseAlpha * multiplier;
                SetAlpha(entry.Component, entry.Kind, applied);
                entry.LastApplied = applied;
                // Entry is a struct, so the changed copy must be stored back into the list.
                entries[i] = entry;
            }
        }

        private static float GetAlpha(Component c, Kind kind)
        {
            switch (kind)
            {
                case Kind.Sprite: return ((SpriteRenderer)c).color.a;
                case Kind.Tk2dSprite: return ((tk2dBaseSprite)c).color.a;
                case Kind.Tk2dText: return ((tk2dTextMesh)c).color.a;
                case Kind.Graphic: return ((UnityEngine.UI.Graphic)c).color.a;
                case Kind.Tmp: return ((TMPro.TMP_Text)c).color.a;
                case Kind.TmpOld: return ((TMProOld.TMP_Text)c).color.a;
                // Unknown kinds read as fully opaque.
                default: return 1f;
            }
        }

        private static void SetAlpha(Component c, Kind kind, float alpha)
        {
            switch (kind)
            {
                case Kind.Sprite:
                {
                    SpriteRenderer sprite = (SpriteRenderer)c;
                    // color is a value copy, so it is edited and assigned back whole; changing
                    // only the alpha keeps the existing tint.
                    Color color = sprite.color;
                    color.a = alpha;
                    sprite.color = color;
                    return;
                }
                case Kind.Tk2dSprite:
                {
                    tk2dBaseSprite sprite = (tk2dBaseSprite)c;
                    Color color = sprite.color;
                    color.a = alpha;
                    sprite.color = color;
                    return;
                }
                case Kind.Tk2dText:
                {
                    tk2dTextMesh text = (tk2dTextMesh)c;
                    Color color = text.color;
                    color.a = alpha;
                    text.color = color;
                    return;
                }
                case Kind.Graphic:
                {
                    UnityEngine.UI.Graphic graphic = (UnityEngine.UI.Graphic)c;
                    Color color = graphic.color;
                    color.a = alpha;
                    graphic.color = color;
                    return;
                }
                case Kind.Tmp:
                {
                    TMPro.TMP_Text text = (TMPro.TMP_Text)c;
                    Color color = text.color;
                    color.a = alpha;
                    text.color = color;
                    return;
                }
                case Kind.TmpOld:
                {
                    TMProOld.TMP_Text text = (TMProOld.TMP_Text)c;
                    Color color = text.color;
                    color.a = alpha;
                    text.color = color;
                    return;
                }
                default:
                    return;
            }
        }

        /// <summary>
        /// BaseAlpha is the value to scale from and to restore; LastApplied is the last value
        /// written and is used to spot outside changes.
        /// </summary>
        private struct Entry
        {
            public Component Component;
            public Kind Kind;
            public float BaseAlpha;
            public float LastApplied;
        }

        private enum Kind : byte
        {
            Sprite,
            Tk2dSprite,
            Tk2dText,
            Graphic,
            Tmp,
            TmpOld,
        }
    }
}

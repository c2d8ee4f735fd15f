/*
 * Writes the transform tree under a root to the log as one indented block, with one line per
 * object showing its name, whether it is inactive, and its component type names. Walk recurses
 * depth-first and shares one line counter by reference. The whole dump stops at MaxLines, and
 * deeper branches are cut silently.
 */
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace HideHudSilksong;

/// <summary>
/// Debug tooling: press-to-dump of the HUD GameObject hierarchy so the
/// mod can keep grouping the game's HUD correctly across updates.
/// </summary>
public static class HudHierarchyDumper
{
    private const int MaxDepth = 12;
    private const int MaxLines = 1500;

    public static void Dump(Transform root, ManualLogSource log)
    {
        if (!root)
        {
            log.LogWarning("HUD hierarchy dump: no root resolved yet (enter gameplay first).");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine("===== HUD hierarchy dump: " + HudElementRegistry.GetPath(root) + " =====");

        int lines = 0;
        Walk(root, 0, sb, ref lines);

        if (lines >= MaxLines)
        {
            sb.AppendLine("... (truncated)");
        }

        sb.Append("===== end dump =====");
        log.LogInfo(sb.ToString());
    }

    private static void Walk(Transform t, int depth, StringBuilder sb, ref int lines)
    {
        // Depth starts at 0, so levels 0 through 12 are written.
        if (depth > MaxDepth || lines >= MaxLines)
        {
            return;
        }

        lines++;

        // Two spaces per level show the nesting.
        sb.Append(new string(' ', depth * 2));
        sb.Append(t.name);

        if (!t.gameObject.activeSelf)
        {
            sb.Append(" [inactive]");
        }

        var components = t.GetComponents<Component>();
        sb.Append("  <");

        for (int i = 0; i < components.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }

            // Entries that fail Unity's null check print as null.
            sb.Append(components[i] ? components[i].GetType().Name : "null");
        }

        sb.AppendLine(">");

        for (int i = 0; i < t.childCount; i++)
        {
            Walk(t.GetChild(i), depth + 1, sb, ref lines);
        }
    }
}

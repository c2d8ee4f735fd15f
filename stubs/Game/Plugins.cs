// Stand-in for PlayMaker (PlayMakerFSM, HutongGames.PlayMaker), TextMeshPro (TMPro, TMProOld) and tk2d (tk2dBaseSprite, tk2dTextMesh), as the game ships them.
using System.Collections.Generic;
using UnityEngine;

public sealed class PlayMakerFSM : MonoBehaviour
{
    public HutongGames.PlayMaker.FsmVariables FsmVariables { get; } = new HutongGames.PlayMaker.FsmVariables();
}

public class tk2dBaseSprite : MonoBehaviour
{
    public Color color = new Color(1f, 1f, 1f, 1f);
}

public class tk2dTextMesh : MonoBehaviour
{
    public Color color = new Color(1f, 1f, 1f, 1f);
}

namespace HutongGames.PlayMaker
{
    public sealed class FsmVariables
    {
        /// <summary>Host lever: the FSM's bool variables.</summary>
        public readonly List<FsmBool> BoolVariables = new List<FsmBool>();

        public FsmBool FindFsmBool(string name) => BoolVariables.Find(variable => variable.Name == name);
    }

    public sealed class FsmBool
    {
        public FsmBool(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool Value { get; set; }
    }
}

namespace TMPro
{
    /// <summary>A TextMeshPro text is also a UI Graphic.</summary>
    public class TMP_Text : UnityEngine.UI.Graphic
    {
    }
}

namespace TMProOld
{
    public class TMP_Text : MonoBehaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
    }
}

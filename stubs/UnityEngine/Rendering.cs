// Stand-in for the Unity engine's renderers, camera, 2D collider and UI Graphic.
/*
 * Each renderer only holds its colour. The camera is orthographic and looks along +z; the box
 * collider is an axis-aligned box around its transform's position that the game's terrain line
 * cast tests against.
 */
namespace UnityEngine
{
    public class Renderer : Component
    {
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>Host lever: half the height of the view in world units.</summary>
        public float orthographicSize = 5f;
        /// <summary>Host lever: width over height.</summary>
        public float aspect = 16f / 9f;

        /// <summary>
        /// x and y run from 0 to 1 across the view; z is the distance in front of the camera.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 eye = transform.position;
            return new Vector3(
                (position.x - eye.x) / (2f * orthographicSize * aspect) + 0.5f,
                (position.y - eye.y) / (2f * orthographicSize) + 0.5f,
                position.z - eye.z);
        }
    }

    /// <summary>Host lever: a terrain box for the game's line cast.</summary>
    public sealed class BoxCollider2D : Behaviour
    {
        public Vector2 size = new Vector2(1f, 1f);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
    }
}

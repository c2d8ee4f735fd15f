// Stand-in for the Unity engine's frame loop and input: Time, Input, KeyCode, DefaultExecutionOrder and SceneManager.
/*
 * Time.Step plays one frame as the engine does: it advances the clocks, calls Update on every
 * active MonoBehaviour, then LateUpdate, and drops the keys pressed for that frame.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        /// <summary>Host lever: plays one frame of the given length.</summary>
        public static void Step(float deltaTime)
        {
            unscaledDeltaTime = deltaTime;
            time += deltaTime;
            unscaledTime += deltaTime;
            Send("Update");
            Send("LateUpdate");
            Input.KeysDown.Clear();
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (behaviour && behaviour.isActiveAndEnabled) behaviour.SendMessage(message);
        }
    }

    public enum KeyCode
    {
        F9 = 290,
        F10 = 291,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        /// <summary>Host lever: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key) => KeysDown.Add(key);

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order)
        {
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "Start" };

        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>Host lever: makes the named scene the active one and raises activeSceneChanged.</summary>
        public static void LoadScene(string sceneName)
        {
            Scene previous = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}

/*
 * Test helpers: each test clears what the last one left in the stand-ins' static scene, builds
 * example/'s scene, and may write settings before loading the plug-in as the host does. The
 * plug-in's log is read from the console.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Example;
using HideHudSilksong;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class SceneTest : IDisposable
    {
        protected static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", HideHudPlugin.PluginGuid + ".cfg");

        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        protected readonly GameScene Scene;

        protected SceneTest()
        {
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            Console.SetOut(log);
            Scene = new GameScene();
        }

        protected string Log => log.ToString();

        /// <summary>Writes the given "[section]" and "key = value" lines, then loads the plug-in.</summary>
        protected void Load(params string[] settings)
        {
            Settings(settings);
            Scene.Load();
        }

        /// <summary>Writes the given lines as the settings file and reads it back.</summary>
        protected static PluginConfig Settings(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllLines(ConfigPath, lines);
            return new PluginConfig(new ConfigFile(ConfigPath, true));
        }

        protected void Wait(float seconds) => Scene.Wait(seconds);

        /// <summary>Moves the clock to a whole second, so that whole-second spans add up exactly.</summary>
        protected static void AlignClock() => Time.Step((float)Math.Ceiling(Time.time + 1f) - Time.time);

        protected void Run(params string[] commands)
        {
            foreach (string command in commands) Scene.Run(command);
        }

        /// <summary>Every renderer of a supported kind under the HUD.</summary>
        protected Component[] Renderers() => Scene.Hud.transform.GetComponentsInChildren<Component>(true)
            .Where(c => c is Renderer || c is UnityEngine.UI.Graphic || c is tk2dBaseSprite || c is tk2dTextMesh || c is TMProOld.TMP_Text)
            .ToArray();

        protected int Count(string message) => Log.Split(message).Length - 1;

        protected void AssertShown(params string[] groups)
        {
            foreach (string group in GameScene.Groups)
                Assert.True(groups.Contains(group) == (Scene.Alpha(group) > 0.99f), group + " at " + Scene.Alpha(group));
        }

        public void Dispose() => Console.SetOut(console);
    }
}

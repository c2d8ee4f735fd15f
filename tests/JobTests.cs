/*
 * One test for each job in JOBS.md, each loading the plug-in into example/'s scene as the host
 * does and playing the game events through the same commands.
 */
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test loads the plug-in through SceneTest.Load, so any settings lines are written first,
    /// then drives time with Wait and the game with Run commands.
    /// </summary>
    public sealed class JobTests : SceneTest
    {
        internal static readonly string[] All = GameScene.Groups;

        [Fact]
        public void Job01_LoadWritesEverySettingAndUsesEditedValuesInsideTheirRange()
        {
            // FadeOutSeconds = 9 is outside its range, so the file is expected to hold 3
            // afterwards, while HiddenAlpha 0.25 is kept as edited.
            Load("[1. General]", "HiddenAlpha = 0.25", "FadeOutSeconds = 9");
            Wait(1f);
            string[] lines = File.ReadAllLines(ConfigPath);
            // Counts setting lines only, those holding " = " and not starting with #; the load
            // must write all 31 settings, not just the two given.
            Assert.Equal(31, lines.Count(line => line.Contains(" = ") && !line.StartsWith("#")));
            foreach (string section in new[] { "[1. General]", "[2. Combat]", "[3. Health]", "[4. Silk]", "[5. Tools]", "[6. Advanced]" })
                Assert.Contains(section, lines);
            Assert.Contains("FadeOutSeconds = 3", lines);
            Assert.Contains(" 0.2.0 loaded. ForceShow=F10, Dump=F9", Log);
            // Held at 3 s, the fade-out has gone a third of the way after one second.
            Assert.Equal(2f / 3f, Scene.Alpha("Silk"), 2);
            // Four seconds after load the fade is over, and Silk rests at the edited HiddenAlpha
            // instead of going on toward 0.
            Wait(3f);
            Assert.Equal(0.25f, Scene.Alpha("Silk"), 3);
        }

        [Fact]
        public void Job02_DiscoverySortsTheSevenGroupsAndRunsAgainForANewHud()
        {
            Load();
            Wait(1f);
            // Each group line lists its roots; Health's second root is the crest that sits inside
            // the Silk spool.
            foreach (string group in new[] { "Silk: HudCanvas/Spool", "Health: HudCanvas/Masks | HudCanvas/Spool/Crest", "Tools: HudCanvas/ToolWrapper",
                "Others: HudCanvas/Geo", "Magma Bell: HudCanvas/MagmaBell", "Wreath of Purity: HudCanvas/Wreath", "Reserve Bind: HudCanvas/ReserveBind" })
                Assert.Contains(group, Log);
            // The crest shows with Health, not with Silk.
            Run("health 4");
            Wait(0.5f);
            Assert.Equal(1f, GameScene.ColorOf(Scene.Hud.transform.GetChild(0).GetChild(2).GetComponents<UnityEngine.SpriteRenderer>()[0]).a);
            Assert.Equal(0f, Scene.Alpha("Silk"));

            // A rebuild and a scene change in the same step are expected to give a single new
            // discovery, so the count goes from 1 to 2, not 3.
            Run("rebuild", "scene Second");
            Wait(0.05f);
            Assert.Equal(2, Count("HUD element discovery:"));
            Run("rebuild");
            Wait(2.5f);
            Assert.Equal(3, Count("HUD element discovery:"));
            Assert.Equal(0f, Scene.Alpha("Silk"));
        }

        [Fact]
        public void Job03_OutOfCombatEveryRendererFadesAndGetsItsOwnColourBack()
        {
            var colours = Renderers().ToDictionary(r => r, GameScene.ColorOf);
            Assert.Equal(6, colours.Keys.Select(r => r.GetType()).Distinct().Count());
            // Without this flag the Others group stays shown, as Job11 contrasts, so turning it on
            // lets every renderer in the HUD fade.
            Load("[6. Advanced]", "ManageUnknownElements = true");
            Wait(0.25f);
            foreach (var pair in colours)
                Assert.Equal(pair.Value.a / 2f, GameScene.ColorOf(pair.Key).a, 1);
            Wait(0.5f);
            foreach (var pair in colours)
                Assert.Equal(pair.Value with { a = 0f }, GameScene.ColorOf(pair.Key));
            Run("boss on");
            Wait(0.5f);
            foreach (var pair in colours)
                Assert.Equal(pair.Value, GameScene.ColorOf(pair.Key));
        }

        [Fact]
        public void Job04_ANearbyEnemyRevealsEveryGroupUntilTheLingerEnds()
        {
            Load("[6. Advanced]", "LogCombatTriggers = true");
            Wait(1f);
            Run("enemy crawler 5 0");
            Wait(0.3f);
            AssertShown(All);
            Assert.Contains("Combat visibility started (proximity: crawler at 5.0).", Log);
            // Removing the enemy starts the exit linger: every group still shows 4.5 s later, and
            // by 6 s all but Others are hidden again.
            Run("remove crawler");
            Wait(4.5f);
            AssertShown(All);
            Wait(1.5f);
            AssertShown("Others");
            Assert.Contains("Combat visibility ended.", Log);
        }

        [Fact]
        public void Job05_AResourceChangeRevealsItsGroupAloneAndALowValueHoldsIt()
        {
            Load("[2. Combat]", "ExitLingerSeconds = 1");
            Wait(1f);
            Run("silk 8");
            Wait(0.3f);
            AssertShown("Silk", "Others");
            Run("ammo 4");
            Wait(0.3f);
            AssertShown("Silk", "Tools", "Others");
            Wait(5f);
            AssertShown("Others");
            Run("hurt");
            Wait(2f);
            AssertShown("Health", "Others");
            // Health 2 is a low value, so Health stays shown 6 s later, past the change linger
            // that hid Silk and Tools above.
            Run("health 2");
            Wait(6f);
            AssertShown("Health", "Others");
        }

        [Fact]
        public void Job06_PassiveIconsShowWhileSpentAndHideWhenRefilled()
        {
            Load();
            Wait(1f);
            Run("bell off", "wreath 1", "bind on");
            Wait(0.3f);
            AssertShown("Magma Bell", "Wreath of Purity", "Reserve Bind", "Others");
            Run("bell on", "wreath 0", "bind off");
            Wait(0.6f);
            AssertShown("Others");
        }

        [Fact]
        public void Job07_ForceShowKeyTogglesTheWholeHud()
        {
            Load();
            Wait(1f);
            Run("key F10");
            Wait(0.3f);
            AssertShown(All);
            Assert.Contains("Force-show HUD: True", Log);
            Run("key F10");
            Wait(0.6f);
            AssertShown("Others");
            Assert.Contains("Force-show HUD: False", Log);
        }

        [Fact]
        public void Job08_DumpKeyLogsTheHudTree()
        {
            Scene.Probes["Wreath of Purity"].gameObject.SetActive(false);
            Load();
            // Pressed right after load, the dump runs before discovery has resolved a root; a
            // press 0.1 s later finds HudCanvas.
            Run("key F9");
            Wait(0.1f);
            Assert.Contains("HUD hierarchy dump: no root resolved yet", Log);
            Run("key F9");
            Wait(0.1f);
            Assert.Contains("===== HUD hierarchy dump: HudCanvas =====", Log);
            // Each level indents two more spaces and the components follow in angle brackets;
            // Mask1 sits two levels under the canvas.
            Assert.Contains("\n    Mask1  <Transform, SpriteRenderer>", Log);
            Assert.Contains("\n  Wreath [inactive]  <Transform, EventRegister, SpriteRenderer>", Log);
        }

        [Fact]
        public void Job09_NothingTicksWhileFrozenAndTheFirstLiveFrameSnaps()
        {
            Load();
            Wait(1f);
            foreach (var (freeze, thaw) in new[] { ("pause on", "pause off"), ("inventory on", "inventory off"), ("hud off", "hud on") })
            {
                Run("key F10");
                Wait(0.3f);
                Run("key F10");
                Wait(0.25f);
                float midway = Scene.Alpha("Silk");
                // The silk value is the freeze command's length, 8, then 12, then 7, so each pass
                // really changes silk while frozen.
                Run(freeze, "silk " + freeze.Length);
                Wait(1f);
                Assert.Equal(midway, Scene.Alpha("Silk"));
                Run(thaw);
                // One frame after the thaw Silk is already fully hidden: the mid-fade alpha snaps,
                // and the silk change made while frozen has not revealed it.
                Wait(GameScene.FrameSeconds);
                AssertShown("Others");
                Wait(0.5f);
                AssertShown("Others");
            }
        }

        [Fact]
        public void Job10_WithoutAHeroGroupsEaseBackAndUnloadRestoresEveryRenderer()
        {
            var colours = Renderers().ToDictionary(r => r, GameScene.ColorOf);
            Load();
            Wait(1f);
            // Without a hero the groups ease back toward shown rather than jumping: 0.05 s in Silk
            // is part way, and by 0.25 s every group is fully shown.
            Run("hero off");
            Wait(0.05f);
            Assert.InRange(Scene.Alpha("Silk"), 0.1f, 0.9f);
            Wait(0.2f);
            AssertShown(All);
            Run("hero on");
            Wait(0.25f);
            // Quit comes mid-fade, 0.25 s after the hero returns, yet each renderer must equal
            // exactly its colour from before load.
            Run("quit");
            foreach (var pair in colours)
                Assert.Equal(pair.Value, GameScene.ColorOf(pair.Key));
        }

        [Fact]
        public void Job11_UnmanagedGroupsStayShownAndUnknownOnesFollowCombat()
        {
            Load("[3. Health]", "Manage = false", "[4. Silk]", "Manage = false", "[5. Tools]", "Manage = false",
                "[6. Advanced]", "ManageUnknownElements = true");
            Wait(1f);
            // The unmanaged groups stay at full alpha out of combat, while Others, managed as
            // unknown elements, is hidden.
            AssertShown("Health", "Silk", "Tools");
            Run("boss on");
            Wait(0.3f);
            AssertShown(All);
        }
    }
}

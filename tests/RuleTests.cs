/*
 * The rules, branches and error paths that the jobs rest on, grouped by the class that holds them.
 */
using Example;
using HideHudSilksong;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sensors are built straight from a settings section and read game values only in Tick; a new
    /// sensor's first Tick sets its baseline and does not count as a change.
    /// </summary>
    public sealed class ResourceSensorTests : SceneTest
    {
        [Fact]
        public void OnlyAValueStrictlyBelowTheThresholdShows()
        {
            PluginConfig config = Settings();
            // With a maximum of 8, 2 silk sits exactly on the threshold and stays hidden, while 1
            // is below it and shows.
            Scene.Data.CurrentSilkMax = 8;
            Run("silk 2");
            var atThreshold = new SilkSensor(config.Silk);
            atThreshold.Tick();
            Run("silk 1");
            var below = new SilkSensor(config.Silk);
            below.Tick();
            Assert.False(atThreshold.ShouldShow);
            Assert.True(below.ShouldShow);
        }

        [Fact]
        public void AChangeLingersThroughItsLastInstant()
        {
            var sensor = new SilkSensor(Settings().Silk);
            // Aligning first makes the 5 s step land exactly on the linger's end, where the sensor
            // must still show; 0.01 s more hides it.
            AlignClock();
            sensor.Tick();
            Run("silk 8");
            sensor.Tick();
            Time.Step(5f);
            sensor.Tick();
            Assert.True(sensor.ShouldShow);
            Time.Step(0.01f);
            sensor.Tick();
            Assert.False(sensor.ShouldShow);
        }

        [Theory]
        [InlineData("blue 1")]
        [InlineData("maxhealth 6")]
        public void BlueHealthAndMaximumCountAsHealthChanges(string command)
        {
            var sensor = new HealthSensor(Settings().Health);
            sensor.Tick();
            Run(command);
            sensor.Tick();
            Assert.True(sensor.ShouldShow);
        }

        [Fact]
        public void TheAbsorbWindowSwallowsAChange()
        {
            var sensor = new SilkSensor(Settings().Silk);
            sensor.Tick();
            // The 1 s window runs from this call: the change seen at 0.5 s is swallowed, but the 8
            // to 7 change at 1.1 s falls outside it and shows.
            sensor.AbsorbChangesFor(1f);
            Run("silk 8");
            Time.Step(0.5f);
            sensor.Tick();
            Assert.False(sensor.ShouldShow);
            Time.Step(0.6f);
            Run("silk 7");
            sensor.Tick();
            Assert.True(sensor.ShouldShow);
        }

        [Fact]
        public void AFailedReadHidesAndKeepsTheBaseline()
        {
            var sensor = new SilkSensor(Settings().Silk);
            sensor.Tick();
            sensor.ForceReveal();
            // The forced reveal is overridden: a failed read hides. Ten seconds later any reveal
            // linger is over, so the show after silk 8 can only come from a baseline kept from
            // before the failure.
            PlayerData.instance = null;
            sensor.Tick();
            Assert.False(sensor.ShouldShow);
            Time.Step(10f);
            PlayerData.instance = Scene.Data;
            Run("silk 8");
            sensor.Tick();
            Assert.True(sensor.ShouldShow);
        }
    }

    public sealed class CombatSensorTests : SceneTest
    {
        /// <summary>
        /// Per case: an enemy at (5, 0) counts, but not with the extra 4, the harmless flag, the
        /// later hit, or a wall box in the way; at (0, 10.5) it counts and at (0, 12) not; alert 50
        /// lets one at (40, 0) count, alert 80 does not for (70, 0); a battle at (50, 0) counts
        /// only while started, and not at (150, 0).
        /// </summary>
        [Theory]
        [InlineData(true, "enemy a 5 0")]
        [InlineData(false, "enemy a 5 0 4")]
        [InlineData(false, "enemy a 5 0 harmless")]
        [InlineData(false, "enemy a 5 0", "hit a 10")]
        [InlineData(false, "wall 5 0 1 10", "enemy a 10 0")]
        [InlineData(false, "enemy a 0 12")]
        [InlineData(true, "enemy a 0 10.5")]
        [InlineData(true, "enemy a 40 0 alert 50")]
        [InlineData(false, "enemy a 70 0 alert 80")]
        [InlineData(true, "battle 50 0 start")]
        [InlineData(false, "battle 150 0 start")]
        [InlineData(false, "battle 50 0 end")]
        [InlineData(false, "battle 50 0 start", "battle 50 0 end")]
        [InlineData(true, "boss on")]
        public void EachTriggerAndFilter(bool inCombat, params string[] commands)
        {
            Run(commands);
            var combat = new CombatSensor(Settings());
            combat.Tick(Scene.Hero);
            Assert.Equal(inCombat, combat.InCombat);
        }

        [Fact]
        public void AHitMakesAHarmlessEnemyAThreat()
        {
            // A zero exit linger makes InCombat reflect only the threat present at each Tick.
            var combat = new CombatSensor(Settings("[2. Combat]", "ExitLingerSeconds = 0"));
            Run("enemy moth 5 0 harmless");
            combat.Tick(Scene.Hero);
            Assert.False(combat.InCombat);
            Run("hit moth");
            Time.Step(0.3f);
            combat.Tick(Scene.Hero);
            Assert.True(combat.InCombat);
        }

        [Fact]
        public void CombatLingersThroughItsLastInstantAfterTheLastSignal()
        {
            var combat = new CombatSensor(Settings());
            // Aligned to a whole second, the 5 s step reaches the last instant of the default
            // linger, still in combat; 0.01 s later it has ended.
            AlignClock();
            combat.NotifySignal();
            Time.Step(5f);
            combat.Tick(Scene.Hero);
            Assert.True(combat.InCombat);
            Time.Step(0.01f);
            combat.Tick(Scene.Hero);
            Assert.False(combat.InCombat);
        }

        [Fact]
        public void ASceneChangeFindsNewBattlesAtOnce()
        {
            Load();
            Wait(1f);
            // A battle started after load is not picked up: half a second on, only Others shows.
            // Loading scene Second makes it count within 0.3 s.
            Run("battle 50 0 start");
            Wait(0.5f);
            AssertShown("Others");
            SceneManager.LoadScene("Second");
            Wait(0.3f);
            AssertShown(GameScene.Groups);
        }
    }

    public sealed class HudElementTests : SceneTest
    {
        private readonly HudElement element = new HudElement("Test");

        private SpriteRenderer Mask => (SpriteRenderer)Scene.Probes["Health"];

        [Fact]
        public void TheGamesOwnAlphaChangeDuringAFadeBecomesTheBase()
        {
            element.SetRoots([Mask.transform.parent]);
            element.SetVisible(false, 0.5f);
            element.SnapNow();
            Assert.Equal(0.5f, Mask.color.a);
            // The game writes 0.8 while hidden; the next Tick takes it as the new base and applies
            // the factor, 0.8 × 0.5 = 0.4, and showing again returns 0.8.
            Mask.color = Mask.color with { a = 0.8f };
            element.Tick(0f, 0f);
            Assert.Equal(0.4f, Mask.color.a, 3);
            element.SetVisible(true, 0.5f);
            element.Tick(0f, 0f);
            Assert.Equal(0.8f, Mask.color.a);
        }

        [Fact]
        public void ExcludedSubtreesStayUntouchedAndRenderersAddedWhileFadedArePickedUp()
        {
            Transform spool = Scene.Probes["Silk"].transform.parent;
            Transform crest = spool.GetChild(2);
            // The crest is excluded from the spool root, so its sprites keep alpha above 0.5 while
            // the rest snaps to 0.
            element.SetRoots([spool], [crest]);
            element.SetVisible(false, 0f);
            element.SnapNow();
            Assert.All(crest.GetComponentsInChildren<SpriteRenderer>(true), sprite => Assert.True(sprite.color.a > 0.5f));
            var added = new GameObject("Added");
            added.transform.SetParent(spool);
            SpriteRenderer addedSprite = added.AddComponent<SpriteRenderer>();
            // A renderer added under the spool after hiding is found by a Tick 0.4 s later and
            // faded to 0 too.
            Time.Step(0.4f);
            element.Tick(0f, 0f);
            Assert.Equal(0f, addedSprite.color.a);
        }

        [Fact]
        public void NewRootsRestoreTheOldOnes()
        {
            element.SetRoots([Mask.transform.parent]);
            element.SetVisible(false, 0f);
            element.SnapNow();
            // Replacing the roots puts back the colours under the old root, so the mask is at full
            // alpha again.
            element.SetRoots([Scene.Probes["Silk"].transform.parent]);
            Assert.Equal(1f, Mask.color.a);
        }
    }

    public sealed class HudElementRegistryTests : SceneTest
    {
        private Transform Hud => Scene.Hud.transform;
        private Transform Crest => Hud.GetChild(0).GetChild(2);

        [Fact]
        public void ACrestChildHoldingMostOfTheSpoolFallsBackToTheBindOrb()
        {
            // Three gems make the crest hold 5 of the spool's 7 renderers, up from 2 of 4, which
            // is too many, so Health falls back to the bind orb.
            for (int i = 0; i < 3; i++)
            {
                var gem = new GameObject("Gem" + i);
                gem.transform.SetParent(Crest);
                gem.AddComponent<SpriteRenderer>();
            }
            Load();
            Wait(0.1f);
            Assert.Contains("Crest candidate HudCanvas/Spool/Crest holds 5/7 spool renderers; using the bind orb object itself instead.", Log);
            Assert.Contains("Health: HudCanvas/Masks | HudCanvas/Spool/Crest/BindOrb", Log);
        }

        [Fact]
        public void ACrestOutsideTheSpoolClimbsToItsOwnWrapper()
        {
            var frame = new GameObject("CrestFrame");
            // The crest leaves the spool for a new frame under the HUD, and Health then takes that
            // frame as its root.
            frame.transform.SetParent(Hud);
            Crest.SetParent(frame.transform);
            Load();
            Wait(0.1f);
            Assert.Contains("Health: HudCanvas/Masks | HudCanvas/CrestFrame", Log);
        }

        [Fact]
        public void WithoutAnchorOrCrestTheHealthGroupIsFoundByNameAndToolsStopBelowItsWrapper()
        {
            // Child 1 is Masks and child 2 ToolWrapper; with the heal indicator and the crest gone
            // and both moved into Row, Masks is found by name and Tools still resolves to
            // ToolWrapper, not Row.
            Object.Destroy(Hud.GetChild(1).GetComponents<HealthSpecialHealIndicator>()[0]);
            Object.Destroy(Crest.gameObject);
            var row = new GameObject("Row");
            row.transform.SetParent(Hud);
            Hud.GetChild(2).SetParent(row.transform);
            Hud.GetChild(1).SetParent(row.transform);
            Load();
            Wait(0.1f);
            Assert.Contains("Health element resolved by NAME fallback: HudCanvas/Row/Masks", Log);
            Assert.Contains("Tools: HudCanvas/Row/ToolWrapper", Log);
        }

        [Fact]
        public void APassiveIconInsideAGroupIsSkipped()
        {
            // Child 3, the bell, is moved inside ToolWrapper, and Magma Bell then resolves to no
            // root.
            Hud.GetChild(3).SetParent(Hud.GetChild(2));
            Load();
            Wait(0.1f);
            Assert.Contains("Magma Bell: (none)", Log);
        }

        [Fact]
        public void AToolIconUpdateRescansTools()
        {
            Load();
            Wait(1f);
            Transform icon = Hud.GetChild(2).GetChild(1);
            var badge = new GameObject("Badge");
            badge.transform.SetParent(icon);
            SpriteRenderer sprite = badge.AddComponent<SpriteRenderer>();
            // Setting CurrentTool on the icon is the update; within one frame the badge added
            // after load is faded to 0, so the tools were scanned again.
            icon.GetComponents<ToolHudIcon>()[0].CurrentTool = Scene.ReserveBind;
            Wait(GameScene.FrameSeconds);
            Assert.Equal(0f, sprite.color.a);
        }
    }

    public sealed class ToolAmmoSensorTests : SceneTest
    {
        [Fact]
        public void AmmoIsTotalledOverEveryToolWithStorage()
        {
            // PlainTool gets storage 8 with 1 left, 12.5 %, and Tools shows under the 50 % rule;
            // after ammo 7 it hides though PlainTool still holds 1 of 8, so the rule reads the
            // total, and the zero change linger keeps the change itself from holding Tools.
            Scene.PlainTool.storageAmount = 8;
            Scene.PlainTool.SavedData.AmountLeft = 1;
            Load("[5. Tools]", "AlwaysShowBelowPercent = 50", "ChangeLingerSeconds = 0");
            Wait(1f);
            AssertShown("Tools", "Others");
            Run("ammo 7");
            Wait(1f);
            AssertShown("Others");
        }

        [Fact]
        public void AToolWithoutStorageIsLeftOut()
        {
            Load();
            Wait(1f);
            Scene.PlainTool.SavedData.AmountLeft = 3;
            Wait(0.5f);
            AssertShown("Others");
        }

        [Fact]
        public void AFailedReadWarnsOnceAndStopsTracking()
        {
            Load();
            Wait(1f);
            // Null saved data makes the read fail; data put back later with 2 left still shows
            // nothing, and the warning is logged once.
            Scene.AmmoTool.SavedData = null;
            Wait(0.5f);
            Scene.AmmoTool.SavedData = new ToolItem.Data { AmountLeft = 2 };
            Wait(0.5f);
            AssertShown("Others");
            Assert.Equal(1, Count("Tool ammo tracking disabled"));
        }
    }

    public sealed class PassiveToolSensorTests : SceneTest
    {
        [Fact]
        public void AMissingToolAndAMissingFlagEachWarnOnce()
        {
            // With Reserve Bind missing the warning is logged once over a second of frames; after
            // it is restored, clearing the hero FSM's bools gives a single warning for its flag.
            Scene.ToolManager.tools.Remove(Scene.ReserveBind);
            Load();
            Wait(1f);
            Assert.Equal(1, Count("Tool 'Reserve Bind' not found"));
            Scene.ToolManager.tools.Add(Scene.ReserveBind);
            Scene.Hero.GetComponents<PlayMakerFSM>()[0].FsmVariables.BoolVariables.Clear();
            Wait(1f);
            Assert.Equal(1, Count("FSM bool 'Used Reserve Bind' not found"));
        }

        [Theory]
        [InlineData("ManagePassiveTools = false", 1f)]
        [InlineData("ShowPassiveToolsWhenUsed = false", 0f)]
        public void ThePassiveToolTogglesOverrideTheUsedFlags(string setting, float alpha)
        {
            // ManagePassiveTools off leaves the icons at full alpha; ShowPassiveToolsWhenUsed off
            // keeps them at 0 even when spent.
            Load("[5. Tools]", setting);
            Wait(1f);
            Run("bell off", "wreath 1", "bind on");
            Wait(0.5f);
            foreach (string group in new[] { "Magma Bell", "Wreath of Purity", "Reserve Bind" })
                Assert.Equal(alpha, Scene.Alpha(group));
        }
    }
}

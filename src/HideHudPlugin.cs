/*
 * Drives the mod from Unity's frame loop. Awake builds the config, the element registry and the
 * sensors; LateUpdate ticks them each frame, turns their results into a visibility target for each
 * HUD element, and then advances the fades. Combat or the force-show toggle reveals every managed
 * element, and each sensor can also reveal its own element. While the HUD is hidden or the game is
 * paused, nothing is ticked. On the first live frame afterwards, elements jump to their targets
 * instead of fading.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HideHudSilksong
{
    /// <summary>
    /// Auto-hides Silksong's HUD elements (health mask, silk ball, tool pouch) while the hero is not
    /// in combat and they carry no new information, with per-element manage toggles.
    ///
    /// Elements are faded (alpha multiplier) rather than deactivated.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [DefaultExecutionOrder(30000)]
    public sealed class HideHudPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.elmelia.hidehudsilksong";
        public const string PluginName = "Intelligent Auto-Hiding HUD";
        public const string PluginVersion = "0.2.0";

        /// <summary>
        /// Static so other classes such as CombatSensor can write to the plugin log; assigned in
        /// Awake.
        /// </summary>
        internal static ManualLogSource Log;

        private PluginConfig cfg;
        private HudElementRegistry registry;
        private CombatSensor combat;
        private HealthSensor healthSensor;
        private SilkSensor silkSensor;
        private ToolAmmoSensor toolSensor;
        private PassiveToolSensor passiveTools;
        /// <summary>
        /// The hero whose damage event is subscribed. It is kept so the handler can be removed when
        /// the hero changes or the plugin is destroyed.
        /// </summary>
        private HeroController hookedHero;
        /// <summary>
        /// Flipped by the hotkey; it lives only in memory and is not written to config.
        /// </summary>
        private bool forceShow;
        /// <summary>
        /// Set on frames where the HUD is hidden or the game is paused, and consumed on the next
        /// live frame.
        /// </summary>
        private bool wasFrozen;

        private void Awake()
        {
            Log = Logger;
            cfg = new PluginConfig(Config);
            registry = new HudElementRegistry(Logger);
            combat = new CombatSensor(cfg);
            healthSensor = new HealthSensor(cfg.Health);
            silkSensor = new SilkSensor(cfg.Silk);
            toolSensor = new ToolAmmoSensor(cfg.Tools, registry);
            passiveTools = new PassiveToolSensor();
            // On a scene change, the combat sensor clears its per-scene caches and the registry is
            // invalidated.
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. "
                + string.Format("ForceShow={0}, Dump={1}", cfg.ForceShowKey.Value, cfg.DumpHierarchyKey.Value));
        }

        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            UnhookHero();
            registry?.Shutdown();
            // Puts every touched renderer back to its base alpha, so the HUD is not left faded
            // once the plugin is gone.
            RestoreAll();
        }

        private void OnActiveSceneChanged(Scene from, Scene to)
        {
            combat.OnSceneChanged();
            registry.Invalidate();
        }

        private void OnHeroTookDamage()
        {
            combat.NotifySignal();
            healthSensor.ForceReveal();
        }

        private void HookHero(HeroController hero)
        {
            // Called on every live frame, so an unchanged hero returns at once; a new hero is
            // hooked only after the old one is unhooked.
            if (ReferenceEquals(hookedHero, hero)) return;
            UnhookHero();
            hero.OnTakenDamage += OnHeroTookDamage;
            hookedHero = hero;
        }

        private void UnhookHero()
        {
            if (hookedHero != null)
            {
                hookedHero.OnTakenDamage -= OnHeroTookDamage;
                hookedHero = null;
            }
        }

        private void RestoreAll()
        {
            if (registry == null) return;
            foreach (HudElement element in registry.AllElements())
                element.RestoreNow();
        }

        private void Update()
        {
            if (cfg.ForceShowKey.Value.IsDown())
            {
                forceShow = !forceShow;
                Logger.LogInfo(string.Format("Force-show HUD: {0}", forceShow));
            }
            if (cfg.DumpHierarchyKey.Value.IsDown())
                HudHierarchyDumper.Dump(registry.HudRoot, Logger);
        }

        private void LateUpdate()
        {
            HeroController hero = HeroController.UnsafeInstance;
            GameCameras cameras = GameCameras.SilentInstance;
            // When the mod is disabled or there is no hero or camera set, every target goes to
            // full visibility and the fades keep running, so elements ease back in instead of
            // snapping.
            if (!cfg.Enabled.Value || hero == null || cameras == null)
            {
                SetAllVisible();
                TickFades();
                wasFrozen = false;
                return;
            }

            GameManager gm = GameManager.instance;
            PlayerData playerData = PlayerData.instance;
            bool paused = (gm != null && gm.isPaused) || (playerData != null && playerData.isInventoryOpen);
            // Returning before any tick freezes the sensors and the fades while the HUD is hidden,
            // the game is paused or the inventory is open.
            if (!cameras.IsHudVisible || paused)
            {
                wasFrozen = true;
                return;
            }

            if (wasFrozen)
            {
                // After a freeze, each sensor gets AbsorbChangesFor with one second before its
                // Tick runs this frame.
                healthSensor.AbsorbChangesFor(1f);
                silkSensor.AbsorbChangesFor(1f);
                toolSensor.AbsorbChangesFor(1f);
            }

            // The registry and every sensor must tick before any InCombat or ShouldShow value is
            // read below.
            HookHero(hero);
            registry.Tick();
            combat.Tick(hero);
            healthSensor.Tick();
            silkSensor.Tick();
            toolSensor.Tick();
            passiveTools.Tick(hero);

            bool show = forceShow || combat.InCombat;
            float hiddenAlpha = cfg.HiddenAlpha.Value;
            // An element stays visible when its Manage toggle is off; otherwise it needs combat,
            // force-show, or its own sensor to ask for it.
            registry.Health.SetVisible(!cfg.Health.Manage.Value || show || healthSensor.ShouldShow, hiddenAlpha);
            registry.Silk.SetVisible(!cfg.Silk.Manage.Value || show || silkSensor.ShouldShow, hiddenAlpha);
            registry.Tools.SetVisible(!cfg.Tools.Manage.Value || show || toolSensor.ShouldShow, hiddenAlpha);
            // Unrecognised elements have no sensor, so only combat or force-show reveals them.
            registry.Others.SetVisible(!cfg.ManageUnknownElements.Value || show, hiddenAlpha);

            // Passive tool icons show when they are unmanaged or during combat; otherwise each one
            // shows only while its use flag is set and ShowPassiveToolsWhenUsed is on.
            bool passiveAlways = !cfg.ManagePassiveTools.Value || show;
            bool showWhenUsed = cfg.ShowPassiveToolsWhenUsed.Value;
            registry.LavaBell.SetVisible(passiveAlways || (showWhenUsed && passiveTools.LavaBellUsed), hiddenAlpha);
            registry.MaggotCharm.SetVisible(passiveAlways || (showWhenUsed && passiveTools.MaggotCharmUsed), hiddenAlpha);
            registry.ReserveBind.SetVisible(passiveAlways || (showWhenUsed && passiveTools.ReserveBindUsed), hiddenAlpha);

            // On the first live frame after a freeze, elements jump straight to their targets and
            // no fade tick runs this frame.
            if (wasFrozen)
            {
                wasFrozen = false;
                foreach (HudElement element in registry.AllElements())
                    element.SnapNow();
                return;
            }
            TickFades();
        }

        private void SetAllVisible()
        {
            foreach (HudElement element in registry.AllElements())
                element.SetVisible(true, cfg.HiddenAlpha.Value);
        }

        /// <summary>
        /// Fade durations are read every frame, so config edits take effect at once.
        /// </summary>
        private void TickFades()
        {
            float fadeIn = cfg.FadeInSeconds.Value;
            float fadeOut = cfg.FadeOutSeconds.Value;
            foreach (HudElement element in registry.AllElements())
                element.Tick(fadeIn, fadeOut);
        }
    }
}

/*
 * Combines periodic checks into one InCombat flag that the plugin reads each frame. Tick re-finds
 * BattleScene objects every 5 seconds and runs Scan at the configured interval. Scan sets
 * enemiesNear from one pass over active enemies, and sets arenaActive from the boss-scene flag or
 * a nearby battle that has started but not finished. A live trigger, an enemy taking damage, or a
 * NotifySignal call refreshes lastSignalTime, and InCombat stays true until CombatExitLinger
 * seconds pass with no refresh. OnSceneChanged must run on each scene change so the caches and
 * per-enemy sets are rebuilt.
 */
using System.Reflection;
using UnityEngine;

namespace HideHudSilksong
{
    /// <summary>
    /// Decides whether the hero is "inside combat". The triggers are a nearby threatening enemy,
    /// an enemy whose alert range holds the hero, an active boss scene or battle arena, and a
    /// linger window after any signal (such as the hero taking damage).
    /// </summary>
    public sealed class CombatSensor
    {
        private const int TerrainLayerMask = 1 << 8;      // "Terrain": walls, floors, blocking geometry

        private readonly PluginConfig cfg;
        /// <summary>
        /// Time.time after which Tick re-finds BattleScene objects; zero forces a refresh on the
        /// next Tick.
        /// </summary>
        private float nextBattleSceneRefresh;
        /// <summary>
        /// Time.time after which Tick runs Scan again; zero forces a scan on the next Tick.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Results of the last Scan, held between scans so Tick can use them every frame.
        /// </summary>
        private bool enemiesNear;
        private bool arenaActive;

        public bool InCombat { get; private set; }

        /// <summary>Live state of the arena / boss-scene trigger.</summary>
        public bool ArenaActive => arenaActive;
        /// <summary>
        /// Enemies whose TookDamage event already has a handler; Add returning false keeps an enemy
        /// from getting a second handler on later scans.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<HealthManager> damageSubscriptions = new System.Collections.Generic.HashSet<HealthManager>();

        // Enemies that have taken damage count as threats even without an alert range or hero damager.
        private readonly System.Collections.Generic.HashSet<HealthManager> confirmedCombatants = new System.Collections.Generic.HashSet<HealthManager>();
        /// <summary>
        /// Cached search result, inactive objects included; empty until the first Tick.
        /// </summary>
        private BattleScene[] battleScenes = new BattleScene[0];
        /// <summary>
        /// Negative infinity keeps the linger test false until a first signal arrives, whatever the
        /// linger length.
        /// </summary>
        private float lastSignalTime = float.NegativeInfinity;

        /// <summary>
        /// These flags are non-public and are read by reflection; if either lookup returns null,
        /// the battle check in Scan is skipped and only the boss-scene flag can set arenaActive.
        /// </summary>
        private static readonly FieldInfo BattleStartedField = typeof(BattleScene)
            .GetField("started", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo BattleCompletedField = typeof(BattleScene)
            .GetField("completed", BindingFlags.Instance | BindingFlags.NonPublic);

        public CombatSensor(PluginConfig cfg)
        {
            this.cfg = cfg;
        }

        /// <summary>Restarts the combat linger window.</summary>
        public void NotifySignal()
        {
            lastSignalTime = Time.time;
        }

        /// <summary>
        /// Clears the per-scene caches and zeroes both timers so the next Tick rescans at once;
        /// lastSignalTime is kept, so a linger window that is running carries across the change.
        /// </summary>
        public void OnSceneChanged()
        {
            battleScenes = new BattleScene[0];
            nextBattleSceneRefresh = 0f;
            nextScan = 0f;
            damageSubscriptions.Clear();
            confirmedCombatants.Clear();
        }

        public void Tick(HeroController hero)
        {
            float now = Time.time;
            if (now >= nextBattleSceneRefresh)
            {
                battleScenes = UnityEngine.Object.FindObjectsByType<BattleScene>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None);
                nextBattleSceneRefresh = now + 5f;
            }

            if (now >= nextScan)
            {
                Scan(hero, now);
                // Clamped to at least 0.05 s, so a zero or negative setting still limits scans to
                // about twenty per second.
                nextScan = now + Mathf.Max(0.05f, cfg.EnemyScanInterval.Value);
            }

            // Live triggers keep moving the linger start forward, so the window only starts
            // counting down once they clear.
            if (enemiesNear || arenaActive) lastSignalTime = now;
            bool wasCombat = InCombat;
            // With linger 2 s and the last signal at t=10, InCombat stays true through t=12 and
            // turns false on the first Tick after that.
            InCombat = enemiesNear || arenaActive || now - lastSignalTime <= cfg.CombatExitLinger.Value;

            if (cfg.LogCombatTriggers.Value)
            {
                // Only a start caused by a signal alone is logged here; starts from enemies or
                // arenas are logged by Scan.
                if (!wasCombat && InCombat && !enemiesNear && !arenaActive)
                    HideHudPlugin.Log.LogInfo(string.Format("Combat visibility started (signal: took-damage linger, {0:F1}s left).",
                        cfg.CombatExitLinger.Value - (now - lastSignalTime)));
                else if (wasCombat && !InCombat)
                    HideHudPlugin.Log.LogInfo("Combat visibility ended.");
            }
        }

        private void Scan(HeroController hero, float now)
        {
            // The previous results let the log line fire only when a trigger turns from false to
            // true.
            bool previousNear = enemiesNear, previousArena = arenaActive;
            string detectionReason = null;
            enemiesNear = false;

            Vector3 heroPos = hero.transform.position;
            Vector2 heroPos2 = heroPos;
            // Squared radii let the loop compare against sqrMagnitude without a square root per
            // enemy; a radius of 8 gives 64.
            float proximityRadiusSq = cfg.ProximityRadius.Value * cfg.ProximityRadius.Value;
            bool useAggroDetection = cfg.UseAggroDetection.Value;
            float aggroRadiusSq = cfg.AggroRadius.Value * cfg.AggroRadius.Value;
            float maxZOffset = cfg.MaxEnemyZOffset.Value;
            bool requireThreatCapability = cfg.RequireThreatCapability.Value;
            bool requireLineOfSight = cfg.RequireLineOfSight.Value;
            bool requireOnScreen = cfg.RequireOnScreen.Value;
            float onScreenPadding = cfg.OnScreenPadding.Value;
            // The camera is looked up only when on-screen filtering is on; a null camera makes the
            // on-screen test pass.
            GameCameras silentCameras = requireOnScreen ? GameCameras.SilentInstance : null;
            Camera liveCamera = silentCameras ? silentCameras.mainCamera : null;
            RaycastHit2D sightHit = default(RaycastHit2D);

            foreach (HealthManager hm in HealthManager.EnumerateActiveEnemies())
            {
                if (!hm) continue;

                // Subscription happens before the dead, depth and range filters, so every
                // enumerated enemy gets exactly one handler per scene, even if it never counts as
                // near.
                if (damageSubscriptions.Add(hm))
                {
                    // The handler marks this enemy as a confirmed threat and restarts the linger
                    // window.
                    hm.TookDamage += () =>
                    {
                        confirmedCombatants.Add(hm);
                        NotifySignal();
                    };
                }

                if (hm.isDead || hm.hp <= 0) continue;

                Vector3 enemyPos = hm.transform.position;
                // An enemy on another depth plane, beyond MaxEnemyZOffset, is ignored even when it
                // is close in x and y.
                if (Mathf.Abs(enemyPos.z - heroPos.z) > maxZOffset) continue;

                AlertRange alertRange = hm.GetComponentInChildren<AlertRange>();
                // With threat checking on, an enemy counts only if it has been hit, has an
                // AlertRange, or carries a DamageHero somewhere beneath it.
                if (requireThreatCapability && !confirmedCombatants.Contains(hm)
                    && alertRange == null && hm.GetComponentInChildren<DamageHero>() == null)
                    continue;

                // Distance uses x and y only, because depth was filtered above.
                float distanceSq = ((Vector2)enemyPos - heroPos2).sqrMagnitude;
                // The proximity route needs three things: distance within ProximityRadius; when
                // line of sight is required, a false result from the Terrain line cast between
                // hero and enemy; and the enemy on screen when that is required.
                if (distanceSq <= proximityRadiusSq
                    && (!requireLineOfSight || !Helper.LineCast2DHit(heroPos2, enemyPos, TerrainLayerMask, ref sightHit))
                    && (!liveCamera || IsOnScreen(liveCamera, enemyPos, onScreenPadding)))
                {
                    enemiesNear = true;
                    detectionReason = string.Format("proximity: {0} at {1:F1}", hm.name, Mathf.Sqrt(distanceSq));
                    // The first enemy that qualifies ends the loop, and later enemies are not
                    // checked.
                    break;
                }

                // The aggro route needs distance within AggroRadius and an AlertRange that reports
                // the hero in range; it skips the line-of-sight and on-screen tests.
                if (useAggroDetection && distanceSq <= aggroRadiusSq && alertRange != null && alertRange.IsHeroInRange())
                {
                    enemiesNear = true;
                    detectionReason = string.Format("aggro: {0} at {1:F1}", hm.name, Mathf.Sqrt(distanceSq));
                    break;
                }
            }

            arenaActive = false;
            // A boss scene counts as an arena with no distance check.
            if (cfg.HoldDuringArenas.Value && BossSceneController.IsBossScene)
            {
                arenaActive = true;
                detectionReason = "boss scene";
            }
            if (cfg.HoldDuringArenas.Value && BattleStartedField != null && BattleCompletedField != null)
            {
                float arenaMaxDistanceSq = cfg.ArenaMaxDistance.Value * cfg.ArenaMaxDistance.Value;
                foreach (BattleScene battle in battleScenes)
                {
                    // Cached battles may have been destroyed or disabled since the last refresh,
                    // so both cases are skipped.
                    if (!battle || !battle.isActiveAndEnabled) continue;
                    Vector2 battlePos = battle.transform.position;
                    if ((battlePos - heroPos2).sqrMagnitude > arenaMaxDistanceSq) continue;
                    // A battle counts only after it has started and before it has completed.
                    if ((bool)BattleStartedField.GetValue(battle) && !(bool)BattleCompletedField.GetValue(battle))
                    {
                        arenaActive = true;
                        // When a boss scene already set the reason, the log keeps that reason.
                        if (detectionReason == null) detectionReason = "arena: " + battle.name;
                        break;
                    }
                }
            }
            if (cfg.LogCombatTriggers.Value && ((enemiesNear && !previousNear) || (arenaActive && !previousArena)))
                HideHudPlugin.Log.LogInfo("Combat visibility started (" + (detectionReason ?? "unknown") + ").");
        }

        /// <summary>
        /// Viewport x and y run from 0 to 1 across the view, and padding widens that range: padding
        /// 0.1 accepts -0.1 to 1.1. A z of 0 or less rejects points behind the camera.
        /// </summary>
        private static bool IsOnScreen(Camera cam, Vector3 worldPos, float padding)
        {
            Vector3 viewport = cam.WorldToViewportPoint(worldPos);
            return viewport.z > 0f
                && viewport.x >= -padding && viewport.x <= 1f + padding
                && viewport.y >= -padding && viewport.y <= 1f + padding;
        }
    }
}

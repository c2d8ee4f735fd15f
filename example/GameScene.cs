/*
 * The host's side of the start, shared by example/ and the tests. The constructor lays out a small
 * gameplay scene from the stand-ins: the hero with its Reserve Bind flag, PlayerData, the game
 * manager, the cameras, the tools and a HUD canvas with one subtree for each group. Load adds
 * HideHudPlugin to a GameObject as BepInEx does. Run plays one command line as a game event; only
 * wait lets frames pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HideHudSilksong;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// A small gameplay scene and its game events, one per command.
    /// </summary>
    public sealed class GameScene
    {
        /// <summary>
        /// One frame lasts 1/60 s. Wait turns a time in seconds into a whole number of frames of
        /// this length.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;

        /// <summary>The seven HUD groups, in the order they are printed.</summary>
        public static readonly string[] Groups = ["Health", "Silk", "Tools", "Magma Bell", "Wreath of Purity", "Reserve Bind", "Others"];

        public readonly HeroController Hero;
        /// <summary>
        /// The constructor adds this variable to the hero's PlayMakerFSM, so FindFsmBool on that
        /// FSM returns this same object and the bind command changes what it finds.
        /// </summary>
        public readonly FsmBool ReserveBindUsed = new FsmBool("Used Reserve Bind");
        /// <summary>
        /// The scene starts at full health and silk: 5 of 5 masks and 9 of 9 silk. The constructor
        /// makes this PlayerData.instance.
        /// </summary>
        public readonly PlayerData Data = new PlayerData { health = 5, CurrentMaxHealth = 5, silk = 9, CurrentSilkMax = 9 };
        public readonly GameManager Manager;
        public readonly GameCameras Cameras;
        public readonly ToolItemManager ToolManager;
        /// <summary>
        /// This is the only tool with storage: 8 when full, with 5 left. The ammo command sets its
        /// AmountLeft, and its ToolHudIcon sees the change in its next Update.
        /// </summary>
        public readonly ToolItem AmmoTool = Tool("Ammo Tool", 8, 5);
        public readonly ToolItem PlainTool = Tool("Plain Tool", 0, 0);
        /// <summary>
        /// LavaBell and Wreath have no storage. The constructor also installs them as the
        /// GlobalSettings.Gameplay tools.
        /// </summary>
        public readonly ToolItem LavaBell = Tool("Lava Bell", 0, 0);
        public readonly ToolItem Wreath = Tool("Maggot Charm", 0, 0);
        public readonly ToolItem ReserveBind = Tool("Reserve Bind", 0, 0);

        /// <summary>One renderer of each group, whose alpha Describe prints.</summary>
        public readonly Dictionary<string, Component> Probes = new Dictionary<string, Component>();

        /// <summary>
        /// Entries are keyed by the enemy's name. A second enemy with the same name replaces the
        /// entry, so hit and remove reach only the latest one, while the older GameObject stays in
        /// the scene.
        /// </summary>
        private readonly Dictionary<string, HealthManager> enemies = new Dictionary<string, HealthManager>();
        /// <summary>
        /// Entries are keyed by the invariant text of x and y, so 'battle 1 2 start' and 'battle 1
        /// 2 end' reach the same BattleScene.
        /// </summary>
        private readonly Dictionary<string, BattleScene> battles = new Dictionary<string, BattleScene>();
        /// <summary>
        /// Walls are kept only so that ChangeScene can destroy them.
        /// </summary>
        private readonly List<GameObject> walls = new List<GameObject>();

        /// <summary>
        /// The statics are set first, so anything reading PlayerData.instance or the GlobalSettings
        /// tools sees this scene's objects. BuildHud comes last because it stores the spool in
        /// Cameras.
        /// </summary>
        public GameScene()
        {
            PlayerData.instance = Data;
            BossSceneController.IsBossScene = false;
            GlobalSettings.Gameplay.LavaBellTool = LavaBell;
            GlobalSettings.Gameplay.MaggotCharm = Wreath;

            var hero = new GameObject("Hero");
            Hero = hero.AddComponent<HeroController>();
            Hero.lavaBellActive = true;
            hero.AddComponent<PlayMakerFSM>().FsmVariables.BoolVariables.Add(ReserveBindUsed);

            Manager = new GameObject("GameManager").AddComponent<GameManager>();
            ToolManager = new GameObject("ToolItemManager").AddComponent<ToolItemManager>();
            // Registering the tools lets ToolItemManager.GetToolByName find them by name.
            ToolManager.tools.AddRange([AmmoTool, PlainTool, LavaBell, Wreath, ReserveBind]);

            var cameras = new GameObject("GameCameras");
            Cameras = cameras.AddComponent<GameCameras>();
            Cameras.mainCamera = Child(cameras, "MainCamera").AddComponent<Camera>();
            // The camera sits 10 units in front of the z = 0 plane, with an orthographic
            // half-height of 9.
            Cameras.mainCamera.transform.position = new Vector3(0f, 0f, -10f);
            Cameras.mainCamera.orthographicSize = 9f;
            BuildHud();
        }

        /// <summary>
        /// Each BuildHud replaces this, so after rebuild it refers to the new canvas.
        /// </summary>
        public GameObject Hud { get; private set; }
        public GameObject PluginObject { get; private set; }

        /// <summary>Loads the plug-in the way BepInEx does.</summary>
        public HideHudPlugin Load()
        {
            // The plug-in gets a GameObject of its own, so quit can destroy it without touching
            // the scene.
            PluginObject = new GameObject("BepInEx_Manager");
            return PluginObject.AddComponent<HideHudPlugin>();
        }

        /// <summary>Lets frames of 1/60 s pass for the given time.</summary>
        public void Wait(float seconds)
        {
            // The time is rounded to whole frames. For example, 1 s gives 60 frames and 0.02 s
            // gives round(1.2) = 1 frame, while anything under half a frame, or a negative time,
            // gives none.
            for (int frames = (int)Math.Round(seconds / FrameSeconds); frames > 0; frames--)
                Time.Step(FrameSeconds);
        }

        /// <summary>
        /// This throws KeyNotFoundException for a group without a probe. BuildHud registers all
        /// seven groups.
        /// </summary>
        public float Alpha(string group) => ColorOf(Probes[group]).a;

        /// <summary>
        /// The colour field is chosen by renderer type. TMPro.TMP_Text derives from Graphic, so it
        /// takes the Graphic arm.
        /// </summary>
        public static Color ColorOf(Component renderer) => renderer switch
        {
            SpriteRenderer sprite => sprite.color,
            UnityEngine.UI.Graphic graphic => graphic.color,
            tk2dBaseSprite sprite => sprite.color,
            tk2dTextMesh text => text.color,
            TMProOld.TMP_Text text => text.color,
            _ => throw new ArgumentException("not a renderer: " + renderer.GetType().Name),
        };

        public string Describe()
        {
            // Each item starts with a space and Join adds another, so fields are two spaces apart,
            // as in 't=1.00  Health=1.00  Silk=1.00'.
            return string.Format(CultureInfo.InvariantCulture, "t={0:F2} ", Time.time)
                + string.Join(" ", Groups.Select(group => string.Format(CultureInfo.InvariantCulture, " {0}={1:F2}", group, Alpha(group))));
        }

        /// <summary>
        /// Plays one command. An unknown command or a bad argument prints one line; returns false
        /// after quit.
        /// </summary>
        public bool Run(string line)
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs
            // of it, so a blank line gives no words and plays nothing.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            try
            {
                // A missing argument raises IndexOutOfRangeException, a bad number
                // FormatException, and an unknown key name ArgumentException. An unknown enemy
                // raises KeyNotFoundException. All of these are caught below, and extra words are
                // ignored.
                switch (words[0])
                {
                    case "wait": Wait(Number(words[1])); break;
                    // The key counts as down only during the next frame played, because Time.Step
                    // clears pressed keys after LateUpdate. Until a wait follows, nothing sees the
                    // press.
                    case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[1])); break;
                    case "enemy": AddEnemy(words); break;
                    // The default damage is 1, so an enemy at its starting 10 hp dies after ten
                    // plain hits.
                    case "hit": enemies[words[1]].Hit(words.Length > 2 ? Whole(words[2]) : 1); break;
                    case "remove": UnityEngine.Object.Destroy(enemies[words[1]].gameObject); break;
                    // TakeDamage lowers PlayerData health and raises OnTakenDamage. Health is not
                    // held at zero, so hurt 7 at health 5 leaves -2.
                    case "hurt": Hero.TakeDamage(words.Length > 1 ? Whole(words[1]) : 1); break;
                    // These commands write PlayerData fields directly and raise no event.
                    case "health": Data.health = Whole(words[1]); break;
                    case "blue": Data.healthBlue = Whole(words[1]); break;
                    case "maxhealth": Data.CurrentMaxHealth = Whole(words[1]); break;
                    case "silk": Data.silk = Whole(words[1]); break;
                    case "ammo": AmmoTool.SavedData.AmountLeft = Whole(words[1]); break;
                    case "wall": AddWall(Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4])); break;
                    case "battle": Battle(Number(words[1]), Number(words[2]), words[3]); break;
                    // On accepts only on or off; any other word throws FormatException, which is
                    // caught below.
                    case "boss": BossSceneController.IsBossScene = On(words[1]); break;
                    case "bell": Hero.lavaBellActive = On(words[1]); break;
                    case "wreath": Data.MaggotCharmHits = Whole(words[1]); break;
                    case "bind": ReserveBindUsed.Value = On(words[1]); break;
                    case "pause": Manager.isPaused = On(words[1]); break;
                    case "inventory": Data.isInventoryOpen = On(words[1]); break;
                    case "hud": Cameras.IsHudVisible = On(words[1]); break;
                    case "hero": Hero.gameObject.SetActive(On(words[1])); break;
                    case "scene": ChangeScene(words[1]); break;
                    // The old canvas is destroyed, and the new one replaces it in Hud, in every
                    // Probes entry and in Cameras.silkSpool.
                    case "rebuild": UnityEngine.Object.Destroy(Hud); BuildHud(); break;
                    // The false return makes Program stop after printing one last Describe.
                    case "quit": UnityEngine.Object.Destroy(PluginObject); return false;
                    default: Console.WriteLine("unknown command: " + line); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is KeyNotFoundException)
            {
                // The bad command is skipped and play goes on. Exception types outside the filter
                // propagate to the caller.
                Console.WriteLine("cannot run '" + line + "': " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Each group's probe is the renderer whose alpha Describe prints. Health registers five
        /// masks in turn and keeps the last, Mask5.
        /// </summary>
        private void BuildHud()
        {
            Hud = new GameObject("HudCanvas");
            Hud.AddComponent<HudCanvas>();

            // The crest sits inside the spool, beside the silk it must not share a fade with.
            GameObject spool = Child(Hud, "Spool");
            Cameras.silkSpool = spool.AddComponent<SilkSpool>();
            // The spool bar and the bind orb start at partial alpha (0.9 and 0.7) and are not
            // probes.
            Child(spool, "SpoolBar").AddComponent<SpriteRenderer>().color = new Color(0.8f, 0.6f, 1f, 0.9f);
            Probe("Silk", Child(spool, "SilkFill").AddComponent<SpriteRenderer>());
            GameObject crest = Child(spool, "Crest");
            crest.AddComponent<SpriteRenderer>();
            GameObject bindOrb = Child(crest, "BindOrb");
            bindOrb.AddComponent<BindOrbHudFrame>();
            bindOrb.AddComponent<SpriteRenderer>().color = new Color(1f, 0.9f, 0.5f, 0.7f);

            GameObject masks = Child(Hud, "Masks");
            masks.AddComponent<HealthSpecialHealIndicator>();
            for (int i = 1; i <= 5; i++)
                Probe("Health", Child(masks, "Mask" + i).AddComponent<SpriteRenderer>());

            GameObject wrapper = Child(Hud, "ToolWrapper");
            GameObject ammoIcon = Child(wrapper, "AmmoToolIcon");
            // The ammo icon's tool has storage. Its tk2d sprite is the Tools probe, and its count
            // text is a child.
            ammoIcon.AddComponent<ToolHudIcon>().CurrentTool = AmmoTool;
            Probe("Tools", ammoIcon.AddComponent<tk2dBaseSprite>()).color = new Color(0.6f, 0.8f, 1f, 1f);
            Child(ammoIcon, "AmmoCount").AddComponent<tk2dTextMesh>().color = new Color(1f, 1f, 1f, 0.8f);
            GameObject plainIcon = Child(wrapper, "PlainToolIcon");
            plainIcon.AddComponent<ToolHudIcon>().CurrentTool = PlainTool;
            // The plain tool's icon has a Graphic but is not a probe.
            plainIcon.AddComponent<UnityEngine.UI.Graphic>();

            Probe("Magma Bell", PassiveIcon("MagmaBell", "LAVA BELL USED").AddComponent<SpriteRenderer>());
            Probe("Wreath of Purity", PassiveIcon("Wreath", "MAGGOT CHECK").AddComponent<SpriteRenderer>());
            // Each passive icon carries an EventRegister subscribed to its event name. The Reserve
            // Bind probe is a TMPro text, which ColorOf reads as a Graphic.
            Probe("Reserve Bind", PassiveIcon("ReserveBind", "RESERVE BIND USED").AddComponent<TMPro.TMP_Text>());

            GameObject geo = Child(Hud, "Geo");
            geo.AddComponent<HudGlobalHide>();
            // The Geo object carries HudGlobalHide, and its TMProOld text is the Others probe.
            Probe("Others", geo.AddComponent<TMProOld.TMP_Text>());
        }

        /// <summary>
        /// The icon is made a direct child of Hud, so this must run after Hud is set.
        /// </summary>
        private GameObject PassiveIcon(string name, string eventName)
        {
            GameObject icon = Child(Hud, name);
            icon.AddComponent<EventRegister>().SubscribedEvent = eventName;
            return icon;
        }

        /// <summary>
        /// A later call for the same group overwrites the earlier probe. Returning the renderer
        /// lets a caller set its colour in the same expression.
        /// </summary>
        private T Probe<T>(string group, T renderer) where T : Component
        {
            Probes[group] = renderer;
            return renderer;
        }

        /// <summary>
        /// The syntax is enemy NAME X Y [Z] [alert RADIUS] [harmless]. For example, 'enemy crab 3 0
        /// alert 5' places crab at (3, 0, 0) with an AlertRange of radius 5 and a DamageHero, since
        /// harmless is absent.
        /// </summary>
        private void AddEnemy(string[] words)
        {
            var enemy = new GameObject(words[1]);
            // The fifth word is read as z only when it is neither keyword.
            float z = words.Length > 4 && words[4] != "alert" && words[4] != "harmless" ? Number(words[4]) : 0f;
            enemy.transform.position = new Vector3(Number(words[2]), Number(words[3]), z);
            // words[0] is the command itself, so an index above 0 means the keyword is present. If
            // no radius follows it, IndexOutOfRangeException is thrown.
            int alert = Array.IndexOf(words, "alert");
            if (alert > 0) enemy.AddComponent<AlertRange>().radius = Number(words[alert + 1]);
            if (!words.Contains("harmless")) enemy.AddComponent<DamageHero>();
            enemies[words[1]] = enemy.AddComponent<HealthManager>();
        }

        private void AddWall(float x, float y, float width, float height)
        {
            // A wall is on layer 8, so Helper.LineCast2DHit sees it only when the mask has bit 8
            // (256) set.
            var wall = new GameObject("Wall") { layer = 8 };
            wall.transform.position = new Vector3(x, y, 0f);
            // The size is the full width and height around (x, y), so 'wall 0 0 2 4' spans x from
            // -1 to 1 and y from -2 to 2.
            wall.AddComponent<BoxCollider2D>().size = new Vector2(width, height);
            walls.Add(wall);
        }

        private void Battle(float x, float y, string state)
        {
            // For example, 'battle 1.5 -2 start' gives the key "1.5 -2".
            string key = x.ToString(CultureInfo.InvariantCulture) + " " + y.ToString(CultureInfo.InvariantCulture);
            if (!battles.TryGetValue(key, out BattleScene battle))
            {
                var arena = new GameObject("Battle " + key);
                arena.transform.position = new Vector3(x, y, 0f);
                battles[key] = battle = arena.AddComponent<BattleScene>();
            }
            // The state is checked only after the arena exists, so a bad state still leaves a new
            // BattleScene in battles.
            if (state == "start") battle.StartBattle();
            else if (state == "end") battle.CompleteBattle();
            else throw new FormatException("expected start or end");
        }

        /// <summary>Enemies, walls and battles belong to the scene and go with it.</summary>
        private void ChangeScene(string name)
        {
            // Every object is destroyed and the collections are cleared before LoadScene, so
            // activeSceneChanged handlers run after Destroy has been called on this scene's
            // enemies, battles and walls.
            foreach (HealthManager enemy in enemies.Values) UnityEngine.Object.Destroy(enemy.gameObject);
            foreach (BattleScene battle in battles.Values) UnityEngine.Object.Destroy(battle.gameObject);
            foreach (GameObject wall in walls) UnityEngine.Object.Destroy(wall);
            enemies.Clear();
            battles.Clear();
            walls.Clear();
            SceneManager.LoadScene(name);
        }

        /// <summary>
        /// The child is parented under the given object, so destroying the parent takes the child
        /// with it.
        /// </summary>
        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        /// <summary>
        /// Every tool starts equipped. Storage 0 marks a tool without ammo.
        /// </summary>
        private static ToolItem Tool(string name, int storage, int ammo)
        {
            var tool = new ToolItem { name = name, IsEquipped = true, storageAmount = storage };
            tool.SavedData.AmountLeft = ammo;
            return tool;
        }

        /// <summary>
        /// The invariant culture makes '0.5' parse on any locale. '0,5' throws FormatException
        /// because thousands separators are not allowed.
        /// </summary>
        private static float Number(string word) => float.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only integers are accepted; '2.5' throws FormatException.
        /// </summary>
        private static int Whole(string word) => int.Parse(word, NumberStyles.Integer, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the exact lowercase words work: 'on' gives true, 'off' gives false, and 'ON' throws
        /// FormatException.
        /// </summary>
        private static bool On(string word) => word == "on" || (word == "off" ? false : throw new FormatException("expected on or off"));
    }
}

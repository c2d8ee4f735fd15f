// Stand-in for the game's world: HeroController, GameCameras, GameManager, PlayerData, HealthManager, AlertRange, DamageHero, BossSceneController, BattleScene and Helper.
/*
 * Plain data and markers, with the few host levers that play the game's part: the hero takes
 * damage, an enemy is hit, a battle starts or completes. The singletons are found among the live,
 * active objects, so a destroyed or deactivated one is gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class HeroController : MonoBehaviour
{
    public static HeroController UnsafeInstance => FindFirstObjectByType<HeroController>(FindObjectsInactive.Exclude);

    /// <summary>Host lever: whether the Magma Bell is charged.</summary>
    public bool lavaBellActive;

    public event Action OnTakenDamage;

    public bool IsLavaBellActive() => lavaBellActive;

    /// <summary>Host lever: the hero takes damage, which lowers PlayerData health.</summary>
    public void TakeDamage(int amount)
    {
        PlayerData.instance.health -= amount;
        OnTakenDamage?.Invoke();
    }
}

public sealed class GameCameras : MonoBehaviour
{
    public static GameCameras SilentInstance => FindFirstObjectByType<GameCameras>(FindObjectsInactive.Exclude);

    public bool IsHudVisible = true;
    public Camera mainCamera;
    public SilkSpool silkSpool;
}

public sealed class GameManager : MonoBehaviour
{
    public static GameManager instance => FindFirstObjectByType<GameManager>(FindObjectsInactive.Exclude);

    public bool isPaused;
}

public sealed class PlayerData
{
    public static PlayerData instance;

    public int health;
    public int healthBlue;
    public int CurrentMaxHealth;
    public int silk;
    public int CurrentSilkMax;
    public int MaggotCharmHits;
    public bool isInventoryOpen;
}

public sealed class HealthManager : MonoBehaviour
{
    public int hp = 10;
    public bool isDead;

    public event Action TookDamage;

    /// <summary>The enemies that are alive in the scene and active.</summary>
    public static IEnumerable<HealthManager> EnumerateActiveEnemies() => FindObjectsByType<HealthManager>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

    /// <summary>Host lever: the enemy is hit; it dies at 0 hp.</summary>
    public void Hit(int damage)
    {
        hp -= damage;
        if (hp <= 0) isDead = true;
        TookDamage?.Invoke();
    }
}

public sealed class AlertRange : MonoBehaviour
{
    /// <summary>Host lever: how far the enemy notices the hero.</summary>
    public float radius = 10f;

    public bool IsHeroInRange()
    {
        HeroController hero = HeroController.UnsafeInstance;
        return hero && ((Vector2)hero.transform.position - (Vector2)transform.position).sqrMagnitude <= radius * radius;
    }
}

public sealed class DamageHero : MonoBehaviour
{
}

public static class BossSceneController
{
    public static bool IsBossScene;
}

public sealed class BattleScene : MonoBehaviour
{
    // Read by the plug-in through reflection.
#pragma warning disable CS0414
    private bool started;
    private bool completed;
#pragma warning restore CS0414

    /// <summary>Host lever.</summary>
    public void StartBattle() => started = true;

    /// <summary>Host lever.</summary>
    public void CompleteBattle() => completed = true;
}

public static class Helper
{
    /// <summary>
    /// True when the segment crosses an active BoxCollider2D on a layer in the mask.
    /// </summary>
    public static bool LineCast2DHit(Vector2 from, Vector2 to, int layerMask, ref RaycastHit2D hit)
    {
        foreach (BoxCollider2D box in UnityEngine.Object.FindObjectsByType<BoxCollider2D>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
            Vector2 centre = box.transform.position;
            float enter = 0f, exit = 1f;
            if (Clip(from.x, to.x - from.x, centre.x - box.size.x / 2f, centre.x + box.size.x / 2f, ref enter, ref exit)
                && Clip(from.y, to.y - from.y, centre.y - box.size.y / 2f, centre.y + box.size.y / 2f, ref enter, ref exit))
                return true;
        }
        return false;
    }

    /// <summary>Narrows [enter, exit] to where the segment lies between min and max on one axis.</summary>
    private static bool Clip(float start, float delta, float min, float max, ref float enter, ref float exit)
    {
        if (delta == 0f) return start >= min && start <= max;
        float a = (min - start) / delta, b = (max - start) / delta;
        enter = Math.Max(enter, Math.Min(a, b));
        exit = Math.Min(exit, Math.Max(a, b));
        return enter <= exit;
    }
}

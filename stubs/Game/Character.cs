// Stand-in for the game's Character (not the game): a living thing in the world with health, a faction and
// status effects; hits build stagger and a full bar staggers it. Not rebuilt: movement physics, animation and AI.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_hideHud;
    public bool m_tamed;
    public float m_health = 10f;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected Vector3 m_currentVel;
    protected bool m_dead;
    private float m_swimTimer = 999f;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_health, GetMaxHealth());
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public virtual Skills GetSkills() => null;
    public float GetSkillLevel(Skills.SkillType skill) => GetSkills() ? GetSkills().GetSkillLevel(skill) : 0f;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetVelocity() => m_currentVel;

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_health = health;
    }

    public virtual float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;

    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public virtual bool IsDead() => m_dead;
    public virtual bool IsPVPEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("pvp");

    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsBlocking() => false;

    // ---- stamina, eitr, adrenaline and stagger (a creature has endless stamina and eitr) ----------
    public float m_staggerDamageFactor = 0.4f;
    protected float m_staggerDamage;
    protected float m_staggerTimer;

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual void AddAdrenaline(float v) { }
    protected virtual bool BlockAttack(HitData hit) => false;

    public bool IsStaggering() => m_staggerTimer > 0f;
    public float GetStaggerPercentage() => Mathf.Clamp01(m_staggerDamage / GetStaggerTreshold());
    private float GetStaggerTreshold() => Mathf.Max(1f, GetMaxHealth() * m_staggerDamageFactor);

    // Hit damage fills the stagger bar; once it is full the character staggers for a moment and the bar empties.
    protected void AddStaggerDamage(float damage)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerTreshold()) return;
        m_staggerDamage = 0f;
        m_staggerTimer = 1f;
        if (this == Player.m_localPlayer && Hud.instance) Hud.instance.StaggerBarFlash();
    }

    // The bar drains by itself, a full bar in five seconds.
    protected void UpdateStagger(float dt)
    {
        m_staggerTimer = Mathf.Max(0f, m_staggerTimer - dt);
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetStaggerTreshold() / 5f * dt);
    }

    public virtual string GetHoverText() => Localization.instance.Localize(m_name);
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = true) { }

    // Takes hit damage off health and shows the number; at zero the character dies. A blocked hit does
    // neither (the blocker takes it); every hit, blocked or not, builds stagger.
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        if (IsBlocking() && BlockAttack(hit)) return;
        AddStaggerDamage(hit.GetTotalDamage());
        SetHealth(GetHealth() - hit.GetTotalDamage());
        // The number floats up over the one hit.
        if (DamageText.instance) DamageText.instance.ShowText(DamageText.TextType.Normal, GetCenterPoint(), hit.GetTotalDamage(), this == Player.m_localPlayer);
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
    }
}

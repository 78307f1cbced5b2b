// Stand-in for the game's own classes that the plugin reads and patches, in the global namespace as the game has
// them. Not the game: what it would compute from physics or the inventory (ground contact, liquid, swimming,
// death, the ground material, the gear's modifier, the cultivation mask) is a public field that the start sets.
// The methods that the plugin's patches target keep the walking code's order, and are never inlined, so that no
// patch is bypassed.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool m_onGround = true;
    public bool m_inLiquid;
    public bool m_swimming;
    public bool m_dead;
    public float m_waterLevel = -10000f;
    public float m_tarLevel = -10000f;
    public float m_lavaProximity;
    public float m_lavaHeightFactor;
    public float m_lavaSlowHeight = 0.8f;
    public float m_lavaSlowMax = 0.5f;
    public Heightmap.Biome m_lastBiome = Heightmap.Biome.Meadows;
    public Heightmap m_lastHeightmap;
    public Vector3 m_lastGroundHeight;
    public float m_deepSnowSlowStartHeight = 0.2f;
    public float m_deepSnowSlowMaxHeight = 1f;
    public float m_deepSnowSlowMax = 0.6f;
    public float m_runSpeed = 7f;
    public Vector3 m_moveDir = new Vector3(0f, 0f, 1f);
    public Vector3 m_velocity;
    public SEMan m_seman;

    private void Awake() => m_seman = new SEMan(this);

    private void FixedUpdate() => UpdateWalking(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        var speed = m_runSpeed * (this is Player player ? 1f + player.GetEquipmentMovementModifier() : 1f);
        if (InLiquid())
        {
            ApplyLiquidResistance(ref speed);
        }
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        // Near lava the ground slows from a third of the way in, up to m_lavaSlowMax at the edge.
        if (m_lavaProximity > 0.33f && m_lavaHeightFactor > m_lavaSlowHeight)
        {
            speed *= 1f - (m_lavaProximity - 0.33f) / 0.67f * m_lavaSlowMax;
        }
        // Snow deeper than its start height slows, up to m_deepSnowSlowMax at its max height.
        if (m_lastBiome == Heightmap.Biome.DeepNorth && m_lastHeightmap)
        {
            var snow = m_lastHeightmap.GetCultivationMask(transform.position) * m_deepSnowSlowMaxHeight;
            var depth = m_lastGroundHeight.y + snow - transform.position.y;
            if (snow > m_deepSnowSlowStartHeight && depth > 0f)
            {
                speed *= 1f - Mathf.Clamp((depth - m_deepSnowSlowStartHeight) / (m_deepSnowSlowMaxHeight - m_deepSnowSlowStartHeight), 0f, 1f) * m_deepSnowSlowMax;
            }
        }
        if (!CanMove())
        {
            speed = 0f;
        }
        m_velocity = new Vector3(m_moveDir.x * speed, m_velocity.y, m_moveDir.z * speed);
    }

    /// <summary>
    /// Wading slows with depth, down to half speed at 1 m.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyLiquidResistance(ref float speed)
    {
        speed *= 1f - Mathf.Clamp(Mathf.Max(m_waterLevel, m_tarLevel) - transform.position.y, 0f, 1f) * 0.5f;
    }

    private bool CanMove() => !m_dead;

    public Vector3 GetVelocity() => m_velocity;
    public bool InLiquid() => m_inLiquid;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    public bool IsDead() => m_dead;
    public SEMan GetSEMan() => m_seman;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public float m_equipmentMovementModifier;
    public Skills m_skills = new Skills();

    public float GetEquipmentMovementModifier() => m_equipmentMovementModifier;
    public Skills GetSkills() => m_skills;
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>
    /// Each effect scales from the speed before any of them, so their changes add up.
    /// </summary>
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        var baseSpeed = speed;
        foreach (var effect in m_statusEffects)
        {
            effect.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
}

public class Skills
{
    public enum SkillType { None, Run }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();

    private SkillDef GetSkillDef(SkillType type) => m_skills.Find(definition => definition.m_skill == type);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
}

public class FootStep : MonoBehaviour
{
    public enum GroundMaterial { Default, Snow, Tar }

    public GroundMaterial m_groundMaterial;

    private GroundMaterial GetGroundMaterial(Character character, Vector3 point) => m_groundMaterial;
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { Meadows, DeepNorth }

    /// <summary>
    /// How much of the terrain under the player is covered, 0 to 1.
    /// </summary>
    public float m_cultivationMask;

    public float GetCultivationMask(Vector3 point) => m_cultivationMask;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private GameObject m_rootObject;

    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot");
        m_rootObject.transform.parent = transform;
    }
}

public class HotkeyBar : MonoBehaviour
{
    private class ElementData
    {
        public GameObject m_go;
    }

    private readonly List<ElementData> m_elements = new List<ElementData>();

    /// <summary>
    /// The game builds a slot for each hotbar item; the start adds them here.
    /// </summary>
    public RectTransform AddSlot(float side)
    {
        var slot = new GameObject("slot", typeof(RectTransform));
        slot.transform.parent = transform;
        var rect = (RectTransform)slot.transform;
        rect.size = new Vector2(side, side);
        m_elements.Add(new ElementData { m_go = slot });
        return rect;
    }
}

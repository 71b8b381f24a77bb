// Stand-in for the game's Player: the humanoid a person plays, with skills, food pools, known recipes and build pieces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Only writes "[type] msg" to the Unity log, unlike the game, which shows the message on the HUD.
/// The tests match this logged text, such as "[Center] Repaired 3 pieces.".
/// </summary>
public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown }

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_autoPickupRange = 2f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_stamina;
    public float m_eitr;
    public long m_playerID;
    public bool m_attached;
    public bool m_attachedToShip;
    public bool m_inBed;
    public bool m_teleporting;
    public CraftingStation m_currentStation;

    readonly Skills m_skills = new Skills();
    readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    readonly HashSet<string> m_uniques = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_stamina = GetMaxStamina();
        m_eitr = GetMaxEitr();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Debug.Log("[" + type + "] " + msg);
    }

    /// <summary>
    /// Returns only the base values and ignores eaten food, unlike the game, which adds each active
    /// food's health, stamina and eitr on top. So here max health is 25, max stamina 50 and max
    /// eitr 0 unless the base fields are changed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
    }

    public override float GetMaxHealth()
    {
        float hp, stamina, eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        return hp;
    }

    public float GetMaxStamina()
    {
        float hp, stamina, eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        return stamina;
    }

    public float GetMaxEitr()
    {
        float hp, stamina, eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        return eitr;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    }

    public void AddEitr(float v)
    {
        m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in GetInventory().GetEquippedItems())
            armor += item.m_shared.m_armor + Mathf.Max(0, item.m_quality - 1) * item.m_shared.m_armorPerLevel;
        return armor;
    }

    float EquipmentMovementModifier()
    {
        float mod = 0f;
        foreach (ItemDrop.ItemData item in GetInventory().GetEquippedItems()) mod += item.m_shared.m_movementModifier;
        return mod;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor()
    {
        return Mathf.Max(0f, 1f + EquipmentMovementModifier());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor()
    {
        return Mathf.Max(0f, 1f + EquipmentMovementModifier());
    }

    public float GetSkillLevel(Skills.SkillType skill)
    {
        float level = m_skills.GetSkillLevel(skill);
        GetSEMan().ModifySkillLevel(skill, ref level);
        return level;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillFactor(Skills.SkillType skill)
    {
        return Mathf.Clamp01(GetSkillLevel(skill) / 100f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        float factor = GetSkillFactor(skill);
        return Mathf.Clamp01(factor + Random.Range(-0.15f, 0.15f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None) return;
        float multiplier = 1f;
        GetSEMan().ModifyRaiseSkill(skill, ref multiplier);
        m_skills.RaiseSkill(skill, value * multiplier);
    }

    public bool IsRecipeKnown(string name)
    {
        return m_knownRecipes.Contains(name);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            string item = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(item) : GetInventory().CountItems(item) < req.m_amount)
                return false;
        }
        return true;
    }

    bool KnowsMaterials(Piece.Requirement[] reqs)
    {
        foreach (Piece.Requirement req in reqs)
            if (req != null && req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) return false;
        return true;
    }

    void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in GetInventory().GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        if (ObjectDB.instance != null)
            foreach (Recipe r in ObjectDB.instance.m_recipes)
                if (r != null && r.m_enabled && r.m_item != null && KnowsMaterials(r.m_resources))
                    m_knownRecipes.Add(r.m_item.m_itemData.m_shared.m_name);
        List<PieceTable> tables = new List<PieceTable>();
        GetInventory().GetAllPieceTables(tables);
        foreach (PieceTable table in tables)
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled && KnowsMaterials(piece.m_resources)) m_knownRecipes.Add(piece.m_name);
            }
    }

    void UpdateAvailablePiecesList()
    {
        List<PieceTable> tables = new List<PieceTable>();
        GetInventory().GetAllPieceTables(tables);
        foreach (PieceTable table in tables)
        {
            table.m_availablePieces.Clear();
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled && IsRecipeKnown(piece.m_name)) table.m_availablePieces.Add(piece);
            }
        }
    }

    bool CheckCanRemovePiece(Piece piece)
    {
        if (piece.m_craftingStation == null) return true;
        if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return true;
        Message(MessageHud.MessageType.Center, "$msg_missingstation");
        return false;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public bool HaveUniqueKey(string name)
    {
        return m_uniques.Contains(name);
    }

    public void AddUniqueKey(string name)
    {
        m_uniques.Add(name);
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public bool IsAttachedToShip()
    {
        return m_attached && m_attachedToShip;
    }

    public bool InBed()
    {
        return m_inBed;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }
}

// Stand-in for the game's building and crafting on the player's side: the selected piece (build
// mode), the place button read each frame, placement (once the requirements are met, TryPlacePiece
// places a copy where the ghost stands), the requirement checks of pieces and recipes, resource
// consumption, the station the player crafts at, and the input (ZInput) and HUD state placement
// looks at.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public float m_placeDelay = 0.25f;
    /// <summary>Set true to build without materials (the game's no-cost cheat).</summary>
    public bool m_noPlacementCost;
    private float m_placePressedTime = -9999f;
    private float m_lastToolUseTime;
    private Piece m_selectedPiece;
    private Vector3 m_placementPoint;
    private CraftingStation m_currentStation;

    /// <summary>Enters build mode with a piece prefab's Piece; null leaves build mode.</summary>
    public void SetSelectedPiece(Piece piece) => m_selectedPiece = piece;
    public Piece GetSelectedPiece() => m_selectedPiece;
    public bool InPlaceMode() => m_selectedPiece != null;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool InCutscene() => false;

    /// <summary>The station the player works at (the game sets it when a station is used).</summary>
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    // The local player reads the place button (ZInput "Attack") in build mode and runs placement.
    private void Update()
    {
        if (this != m_localPlayer) return;
        if (InPlaceMode() && ZInput.GetButtonDown("Attack")) m_placePressedTime = Time.time;
        UpdatePlacement(true, Time.deltaTime);
    }

    /// <summary>
    /// A recent press, once the tool delay has passed, places the piece and consumes its resources
    /// when the player can build it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        Piece piece = GetSelectedPiece();
        if (!takeInput || piece == null || Time.time - m_placePressedTime > 0.2f || Time.time - m_lastToolUseTime <= m_placeDelay) return;
        m_placePressedTime = -9999f;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (!TryPlacePiece(piece)) return;
        m_lastToolUseTime = Time.time;
        ConsumeResources(piece.m_resources, 0, -1, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        GameObject placed = Instantiate(piece.gameObject, m_placementPoint, transform.rotation);
        placed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, GetPlayerID());
        return true;
    }

    // The stand-in has no aiming: the ghost stands two metres ahead of the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone) => m_placementPoint = transform.position + Vector3.forward * 2f;

    /// <summary>
    /// CanBuild: the piece's station is in build range and the inventory holds every requirement.
    /// The stand-in's player knows every material, so the other modes pass.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode != RequirementMode.CanBuild) return true;
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        return NoCostCheat() || InBag(piece.m_resources, 0, 1);
    }

    /// <summary>
    /// The inventory holds every requirement of amount crafts; with discover the game asks whether
    /// the materials are known, and the stand-in's player knows every material.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) => discover || InBag(recipe.m_resources, qualityLevel, amount);

    private bool InBag(Piece.Requirement[] requirements, int qualityLevel, int multiplier) =>
        requirements.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * multiplier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem != null)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
    }
}

public partial class Humanoid
{
    // The stand-in equips nothing, so the right hand (the build tool in the game) stays empty.
    private ItemDrop.ItemData GetRightItem() => null;
}

public partial class Piece
{
    public partial class Requirement
    {
        // The stand-in has no upgrade levels: every level needs m_amount.
        public int GetAmount(int qualityLevel) => m_amount;
    }

    /// <summary>The station that must be in range to build this piece; null for none.</summary>
    public CraftingStation m_craftingStation;

    /// <summary>The world key under which building costs nothing.</summary>
    public string FreeBuildKey() => "nobuildcost";
}

public partial class ZoneSystem
{
    /// <summary>The world's global keys, e.g. Piece.FreeBuildKey().</summary>
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public partial class Inventory
{
    /// <summary>Removes amount units of the named item (of that quality, or any when negative).</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToArray())
        {
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            if ((amount -= taken) == 0) return;
        }
    }
}

public partial class Hud
{
    // The stand-in has no piece menu to open.
    public static bool IsPieceSelectionVisible() => false;
}

/// <summary>Stand-in for the game's input: a host presses a button or key for the next frame.</summary>
public static partial class ZInput
{
    private static readonly Dictionary<string, int> s_pressed = new Dictionary<string, int>();

    /// <summary>The press is down during the next StandInEngine.Step.</summary>
    public static void Press(string name) => s_pressed[name] = Time.frameCount + 1;
    public static bool GetButtonDown(string name) => s_pressed.TryGetValue(name, out int frame) && frame == Time.frameCount;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => GetButtonDown(key.ToString());
}

// Stand-in for the game's crafting panel (InventoryGui) and recipes: a recipe is selected, the
// craft button starts the craft at the player's station while the player has its requirements, and
// when the craft time has passed DoCrafting checks the requirements again and that the output fits,
// consumes the requirements and adds the output. There is no panel to draw.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    /// <summary>The station the player must work at; null for none.</summary>
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class InventoryGui : MonoBehaviour
{
    /// <summary>A line of the recipe list: a recipe, or an item to upgrade with it.</summary>
    public struct RecipeSelection
    {
        public RecipeSelection(Recipe recipe, ItemDrop.ItemData itemData) { Recipe = recipe; ItemData = itemData; }
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
    }

    public static InventoryGui instance;
    public float m_craftDuration = 1f;
    private RecipeSelection m_selectedRecipe;
    private int m_selectedVariant;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private int m_craftVariant;
    private bool m_multiCrafting;
    private int m_multiCraftAmount = 1;
    private float m_craftTimer = -1f;

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Selects a recipe to craft amount times.</summary>
    public void SelectRecipe(Recipe recipe, int amount = 1)
    {
        m_selectedRecipe = new RecipeSelection(recipe, null);
        m_selectedVariant = 0;
        m_multiCrafting = amount > 1;
        m_multiCraftAmount = amount;
    }

    /// <summary>
    /// The craft button: starts crafting the selection when the player works at its station. The
    /// game disables the button while the requirements are not met; here the press is refused.
    /// </summary>
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (player == null || recipe == null) return;
        if (recipe.m_craftingStation != null && player.GetCurrentCraftingStation()?.m_name != recipe.m_craftingStation.m_name)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return;
        }
        if (!player.HaveRequirements(recipe, false, 1, m_multiCraftAmount)) return;
        m_craftRecipe = recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    // The crafting animation: once the craft time has passed, the craft is done.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f || (m_craftTimer += dt) < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    // The stand-in's panel shows nothing, so there is nothing to redraw.
    private void UpdateCraftingPanel(bool focusView = false) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int count = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, 1, count) && !player.NoCostCheat()) return;
        GameObject output = m_craftRecipe.m_item.gameObject;
        if (!player.GetInventory().CanAddItem(output, m_craftRecipe.m_amount * count))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        player.ConsumeResources(m_craftRecipe.m_resources, 1, -1, count);
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_dropPrefab = output;
        item.m_stack = m_craftRecipe.m_amount * count;
        item.m_variant = m_craftVariant;
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        player.GetInventory().AddItem(item);
    }
}

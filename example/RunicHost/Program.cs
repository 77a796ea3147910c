/*
 * The example host. It plays the game's part for the two Runic plug-ins and no more: it starts a
 * hosted world of the stand-in game (this session is the server, with the local player on it),
 * loads every plug-in as BepInEx does (each [BepInPlugin] class added to one GameObject, whose
 * Awake applies its own patches), then reads commands, one a line, from a file or standard input.
 * Each command does what a player or the world does, through the game's own methods that the
 * plug-ins patch; the host then runs frames and prints what changed and what was logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using itemdrawers;
using RunicAgriculture.Integration;
using UnityEngine;

namespace RunicHost;

/// <summary>
/// All host state is static and shared by the command handlers. Names and Numbers tie world objects
/// to what the script and the printed changes call them, and Plugins keeps the loaded plug-in
/// components so that set can reach their settings.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Plug-ins load in this order. Set also searches them in this order, so when two plug-ins
    /// share a setting key, the one listed earlier wins.
    /// </summary>
    static readonly string[] PluginAssemblies = { "RunicAutomation", "RunicCrafting", "itemdrawers", "RunicAgriculture", "RunicCharacterVault", "Valharvest" };
    /// <summary>
    /// The keys are matched case-insensitively. Prefab and Find look a reference up here first and
    /// use it unchanged when it has no alias, so "Chest" and "piece_chest_wood" name the same
    /// prefab.
    /// </summary>
    static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chest"] = "piece_chest_wood", ["workbench"] = "piece_workbench", ["cooking"] = "piece_cookingstation", ["oven"] = "piece_oven",
        ["fire"] = "fire_pit", ["drawer"] = "piece_drawer", ["ward"] = "guard_stone", ["wall"] = "wood_wall", ["crop"] = "sapling_carrot"
    };
    /// <summary>
    /// Need shows the part of an entry before its first double space. It finds the entry whose text
    /// starts with the command word plus a space, so every command that calls Need must have an
    /// entry here, with at least two spaces after its syntax.
    /// </summary>
    static readonly string[] Usage =
    {
        "give <item> <count>              put items into the player's inventory",
        "place <name> <prefab> [x z] [stranger]  place a piece or animal (chest, workbench, cooking, oven, smelter, fire, drawer, ward, wall, Boar, ...); stranger: another player's",
        "fill <name> <item> <count>       put items into a container",
        "move <x> <z>                     move the player",
        "craft <item> [amount]            craft at the nearest station (InventoryGui.OnCraftPressed; DoCrafting when the craft time is up)",
        "build <prefab>                   select the piece and press place (Player.UpdatePlacement)",
        "endbuild                         leave build mode",
        "cook <name>                      put a raw item on a cooking station (CookingStation.OnInteract)",
        "fuel <name>                      add fuel to an oven (CookingStation.OnAddFuelSwitch) or smelter (Smelter.OnAddFuel)",
        "fire <name>                      add fuel to a fire (Fireplace.Interact)",
        "drop <item> <count> [x z]        spawn a ground item",
        "pickup [item]                    pick up the nearest ground item (Humanoid.Pickup)",
        "eat <animal>                     the animal eats one food item lying within 2 m (MonsterAI.UpdateConsumeItem)",
        "drawer <name> deposit [item] | withdraw | one | clear   use a drawer (deposit all, take a stack, take one / clear an empty one)",
        "plant <crop> <count>             plant a batch in a row ahead (RunicAgriculture)",
        "preview <crop>                   plantings the seeds nearby cover (RunicAgriculture)",
        "destroy <name>                   take a piece down (WearNTear.Remove) or remove an object",
        "set <setting> <value>            change a plug-in setting (e.g. RequireWardAccess, MaxItems)",
        "save                             save the character (checkpoint: save and verify)",
        "wait <seconds>                   run frames",
        "step <seconds>                   frames run after each command (default 2)",
        "restart                          end the world (saved) and load it again",
        "show [text] | show messages | show log [n]   the world (entries containing text), messages or log lines",
        "help                             this list"
    };
    /// <summary>
    /// Maps the names given by place to ZDO ids, case-insensitively. The map is not cleared by
    /// restart, so names still resolve in the reloaded world.
    /// </summary>
    static readonly Dictionary<string, ZDOID> Names = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Gives each object a display number in the order Snapshot first sees it. Entries are never
    /// removed, so a number is not reused after its object is gone.
    /// </summary>
    static readonly Dictionary<ZDOID, int> Numbers = new();
    static readonly List<BaseUnityPlugin> Plugins = new();
    /// <summary>
    /// This is the real console writer, kept before the console is redirected; all host output goes
    /// through it.
    /// </summary>
    static TextWriter Out;
    static Player player;
    /// <summary>
    /// The number of seconds of frames run after each command that changes the world.
    /// </summary>
    static float step = 2f;
    /// <summary>
    /// The index of the next Debug.Lines entry to print. Flush advances it so that each log line is
    /// printed once.
    /// </summary>
    static int logged;

    static int Main(string[] args)
    {
        // Unity's log also writes to the console; the host prints new log lines after each command.
        Out = Console.Out;
        // From here on, anything written through Console is discarded; only Out reaches the
        // terminal.
        Console.SetOut(TextWriter.Null);
        // The first argument, if given, is a script path; otherwise commands are read from
        // standard input.
        TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        var manager = new GameObject("BepInEx_Manager");
        foreach (string name in PluginAssemblies)
            foreach (Type type in Assembly.Load(name).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                // The plug-ins are added before the world starts, so patches such as the
                // ZNet.Start postfix are already in place when the network comes up.
                Plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
                Out.WriteLine("plug-in " + type.GetCustomAttribute<BepInPlugin>().GUID + " loaded");
            }
        AddContent();
        // Each run saves into a fresh directory named by a new Guid, so no earlier run's world is
        // loaded; restart reuses this directory.
        player = StandInGame.StartWorld("RunicHost", 4242, Path.Combine(Path.GetTempPath(), "runic-host", Guid.NewGuid().ToString("N")));
        // Half a second of frames runs so that startup objects and log lines exist before the
        // baseline snapshot is taken.
        StandInGame.Run(0.5f);
        Flush();
        // The baseline against which the first command's changes are printed.
        var before = Snapshot();
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            // A line starting with # is echoed as a heading and not run.
            if (line.StartsWith('#')) { Out.WriteLine(line); continue; }
            Out.WriteLine("> " + line);
            // Splitting on single spaces with empty entries removed lets "give  Wood 5" work; tabs
            // are not separators.
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception exception) { Out.WriteLine("  error: " + (exception.InnerException ?? exception).Message); }
            // Log lines are printed before the state changes they caused.
            Flush();
            var after = Snapshot();
            // Keys from both snapshots are compared in ordinal order. A key found only before
            // prints "gone", and one found only after is marked "(new)"; for example, a chest
            // going from Wood x5 to Wood x3 prints its key with the new value.
            foreach (string key in before.Keys.Union(after.Keys).OrderBy(k => k, StringComparer.Ordinal))
                if (before.GetValueOrDefault(key) != after.GetValueOrDefault(key))
                    Out.WriteLine("  " + key + ": " + (after.GetValueOrDefault(key) ?? "gone") + (before.ContainsKey(key) ? "" : " (new)"));
            before = after;
        }
        // Main returns 0 even when commands failed, because errors are only printed.
        StandInGame.EndWorld();
        return 0;
    }

    // The stand-in game has no crop and nothing that uses Valharvest's bottled water; the host adds a
    // carrot sapling (one seed) and a meal cooked at the workbench (raw meat and bottled water).
    static void AddContent()
    {
        // A local lookup by prefab name in the prefab list; it throws if the item has no ItemDrop.
        ItemDrop Of(string name) => StandInPrefabs.Find(StandInPrefabs.All, name).GetComponent<ItemDrop>();
        GameObject crop = StandInPrefabs.Template("sapling_carrot");
        // One carrot costs one CarrotSeeds, so planting three needs three seeds, from the
        // inventory or, through RunicAgriculture, from nearby.
        crop.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = Of("CarrotSeeds"), m_amount = 1 } };
        StandInPrefabs.All.Add(crop);
        // The recipe names the workbench's station, so Craft later picks the nearest station whose
        // m_name matches.
        StandInPrefabs.Recipes.Add(new Recipe { name = "Recipe_CookedMeat", m_item = Of("CookedMeat"), m_craftingStation = StandInPrefabs.Find(StandInPrefabs.All, "piece_workbench").GetComponent<CraftingStation>(),
            m_resources = new[] { new Piece.Requirement { m_resItem = Of("RawMeat"), m_amount = 1 }, new Piece.Requirement { m_resItem = Of("BottledWater"), m_amount = 1 } } });
    }

    static void Run(string[] a)
    {
        // Commands that end with break run step seconds of frames. The commands that return, such
        // as preview, wait, step, show and help, leave time unchanged, apart from what wait runs
        // itself.
        switch (a[0].ToLowerInvariant())
        {
            case "give": Need(a, 3); Give(player.GetInventory(), Item(a[1]), Count(a[2])); break;
            case "place": Need(a, 3); Place(a); break;
            case "fill": Need(a, 4); Give(Find<Container>(a[1]).GetInventory(), Item(a[2]), Count(a[3])); break;
            case "move":
                Need(a, 3);
                // The position is written to both the transform and the ZDO, because Snapshot and
                // Describe read ZDO positions. The height is always 0.
                player.transform.position = Point(a, 1);
                player.GetComponent<ZNetView>().GetZDO().SetPosition(player.transform.position);
                break;
            case "craft": Need(a, 2); Craft(a[1], a.Length > 2 ? Count(a[2]) : 1); break;
            case "build":
                Need(a, 2);
                player.SetSelectedPiece(Prefab(a[1]).GetComponent<Piece>() ?? throw new ArgumentException(a[1] + " is not a piece"));
                // A simulated Attack press; the placement happens during the frames that follow.
                ZInput.Press("Attack");
                break;
            // A null selection leaves build mode.
            case "endbuild": player.SetSelectedPiece(null); break;
            case "cook": Need(a, 2); Find<CookingStation>(a[1]).OnInteract(player); break;
            case "fuel":
                Need(a, 2);
                // The named object is looked up once as any component; a smelter takes fuel its
                // way, and anything else must be a cooking station.
                if (Find<Component>(a[1]).GetComponent<Smelter>() is Smelter smelter) smelter.OnAddFuel(null, player, null);
                else Find<CookingStation>(a[1]).OnAddFuelSwitch(null, player, null);
                break;
            case "fire": Need(a, 2); Find<Fireplace>(a[1]).Interact(player, false, false); break;
            // A point is used only when both x and z are given (five words). "drop Wood 5 3"
            // ignores the 3 and drops 1 m ahead of the player.
            case "drop": Need(a, 3); ItemDrop.DropItem(Item(a[1]).m_itemData, Count(a[2]), a.Length > 4 ? Point(a, 3) : player.transform.position + Vector3.forward, Quaternion.identity); break;
            case "pickup":
                GameObject kind = a.Length > 1 ? Item(a[1]).gameObject : null;
                // Without an item, the nearest ground item of any kind is picked; with one, only
                // drops whose m_dropPrefab is that item's prefab qualify.
                ItemDrop drop = Nearest<ItemDrop>(d => kind == null || d.m_itemData.m_dropPrefab == kind) ?? throw new ArgumentException("no such item on the ground");
                Out.WriteLine("  pickup " + (player.Pickup(drop.gameObject, true, false) ? "started" : "refused"));
                break;
            // Place disables the animal's AI, so this single call with one frame's deltaTime is
            // the only thing that makes it eat.
            case "eat": Need(a, 2); MonsterAI ai = Find<MonsterAI>(a[1]); ai.UpdateConsumeItem(ai.GetComponent<Humanoid>(), Time.deltaTime); break;
            case "drawer": Need(a, 3); Drawer(Find<DrawerContainer>(a[1]), a); break;
            case "plant":
                Need(a, 3);
                // Spot i is offset (i - 2, 0, -3) from the player; for a count of 3 that gives x
                // offsets -2, -1 and 0, all 3 m back on z.
                var spots = Enumerable.Range(0, Count(a[2])).Select(i => player.transform.position + new Vector3(i - 2, 0, -3)).ToList();
                Out.WriteLine("  planted at once: " + AgriculturePlugin.Runtime.ExecuteBatch(player, Crop(a[1]), Utils.GetPrefabName(Crop(a[1]).gameObject), spots, Quaternion.identity));
                break;
            // The 10 is the search radius passed to the service.
            case "preview": Need(a, 2); Out.WriteLine("  plantings covered: " + NearbySeedResourceService.AvailablePlantings(player, Crop(a[1]), 10f)); return;
            case "destroy":
                Need(a, 2);
                // Finding by Transform lets any object be destroyed, whether or not it is a piece.
                GameObject target = Find<Transform>(a[1]).gameObject;
                // Pieces go through WearNTear.Remove, the game path the plug-ins patch; other
                // objects are destroyed through the scene directly.
                if (target.GetComponent<WearNTear>() is WearNTear piece) piece.Remove();
                else ZNetScene.instance.Destroy(target);
                break;
            case "set": Need(a, 3); Set(a[1], a[2]); break;
            case "save": Checkpoint(); break;
            case "wait": Need(a, 2); StandInGame.Run(Number(a[1])); return;
            case "step": Need(a, 2); step = Number(a[1]); return;
            // The reloaded world creates a new Player, which replaces the old reference that every
            // handler reads.
            case "restart": player = StandInGame.ReloadWorld(); break;
            case "show": Show(a); return;
            case "help": foreach (string usage in Usage) Out.WriteLine("  " + usage); return;
            default: throw new ArgumentException("unknown command '" + a[0] + "' (try help)");
        }
        StandInGame.Run(step);
    }

    static void Need(string[] a, int count)
    {
        if (a.Length < count) throw new ArgumentException("usage: " + Usage.First(u => u.StartsWith(a[0].ToLowerInvariant() + " ", StringComparison.Ordinal)).Split("  ")[0]);
    }

    /// <summary>
    /// NumberStyles.None accepts digits only: "5" parses, while "-5", "+5", "1,000", "0" and values
    /// that overflow an int are all rejected.
    /// </summary>
    static int Count(string text) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int count) && count > 0 ? count : throw new ArgumentException("not a count: " + text);
    /// <summary>
    /// The invariant culture means "1.5" parses and "1,5" does not; signs and exponents are
    /// accepted.
    /// </summary>
    static float Number(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : throw new ArgumentException("not a number: " + text);
    static Vector3 Point(string[] a, int at) => new Vector3(Number(a[at]), 0f, Number(a[at + 1]));

    /// <summary>
    /// Items are matched by ObjectDB name, case-insensitively and without aliases.
    /// </summary>
    static ItemDrop Item(string name) =>
        ObjectDB.instance.m_items.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase))?.GetComponent<ItemDrop>() ?? throw new ArgumentException("unknown item '" + name + "'");

    static GameObject Prefab(string name) =>
        ZNetScene.instance.m_prefabs.FirstOrDefault(p => string.Equals(p.name, Aliases.GetValueOrDefault(name, name), StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("unknown prefab '" + name + "'");

    static Piece Crop(string name) => Prefab(name).GetComponent<Piece>() ?? throw new ArgumentException(name + " is not a crop");

    /// <summary>
    /// The prefab's item data is cloned, so changing the stack does not touch the prefab. Setting
    /// m_dropPrefab lets Describe group by prefab name and lets a drawer deposit find the item.
    /// </summary>
    static void Give(Inventory inventory, ItemDrop prefab, int count)
    {
        ItemDrop.ItemData item = prefab.m_itemData.Clone();
        item.m_dropPrefab = prefab.gameObject;
        item.m_stack = count;
        if (!inventory.AddItem(item)) throw new ArgumentException("no room for " + count + " " + prefab.name);
    }

    // A named object keeps its name across restarts (its ZDO id is saved with the world).
    static void Place(string[] a)
    {
        // Names are unique without regard to case.
        if (Names.ContainsKey(a[1])) throw new ArgumentException("the name " + a[1] + " is taken");
        // Coordinates are read only when x and z follow the prefab and the first is not
        // "stranger"; otherwise the object is spawned 2 m ahead of the player.
        GameObject placed = StandInGame.Spawn(Prefab(a[2]).name, a.Length > 4 && a[3] != "stranger" ? Point(a, 3) : player.transform.position + Vector3.forward * 2f);
        ZDO zdo = placed.GetComponent<ZNetView>().GetZDO();
        Names[a[1]] = zdo.m_uid;
        // A ward is switched on when placed; a stranger's piece belongs to another player.
        if (placed.GetComponent<PrivateArea>() != null) zdo.Set(ZDOVars.s_enabled, true);
        // The word stranger anywhere in the command sets the creator id.
        if (a.Contains("stranger")) zdo.Set(ZDOVars.s_creator, 77L);
        // An animal placed here eats only when told (eat), so the script decides when it eats.
        if (placed.GetComponent<MonsterAI>() is MonsterAI ai) ai.enabled = false;
    }

    /// <summary>
    /// Only ZDOs with a live instance are included. The ToArray copy lets callers destroy objects
    /// while walking the result.
    /// </summary>
    static IEnumerable<GameObject> Objects() => ZDOMan.instance.GetObjects().Select(z => ZNetScene.instance.FindInstance(z)).Where(v => v != null).Select(v => v.gameObject).ToArray();

    /// <summary>
    /// This returns null when nothing matches. OrderBy is stable, so objects at equal distance keep
    /// the order of Objects.
    /// </summary>
    static T Nearest<T>(Func<T, bool> match) where T : Component =>
        Objects().Select(o => o.GetComponent<T>()).Where(c => c != null && match(c)).OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();

    // A name given by place, else the nearest object of that prefab.
    static T Find<T>(string reference) where T : Component
    {
        // A name from place whose object no longer exists gives null and an error; there is no
        // fallback to a prefab search.
        GameObject found = Names.TryGetValue(reference, out ZDOID id) ? ZNetScene.instance.FindInstance(id)
            : Nearest<Transform>(t => string.Equals(Utils.GetPrefabName(t.gameObject), Aliases.GetValueOrDefault(reference, reference), StringComparison.OrdinalIgnoreCase))?.gameObject;
        T component = found == null ? null : found.GetComponent<T>();
        return component != null ? component : throw new ArgumentException("no " + typeof(T).Name + " '" + reference + "' in the world");
    }

    static void Craft(string name, int amount)
    {
        // A recipe matches by its item's name or its own name, so "CookedMeat" and
        // "Recipe_CookedMeat" find the same recipe.
        Recipe recipe = StandInPrefabs.Recipes.FirstOrDefault(r => string.Equals(r.m_item.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(r.name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("unknown recipe '" + name + "'");
        // A recipe without a station leaves the player's current station unchanged.
        if (recipe.m_craftingStation != null)
            player.SetCraftingStation(Nearest<CraftingStation>(s => s.m_name == recipe.m_craftingStation.m_name) ?? throw new ArgumentException("no " + recipe.m_craftingStation.m_name + " in the world"));
        InventoryGui.instance.SelectRecipe(recipe, amount);
        // The game's craft button is disabled while the requirements (with RunicCrafting, nearby ones too) are not met.
        if (!player.HaveRequirements(recipe, false, 1, amount)) Out.WriteLine("  craft button disabled: requirements not met");
        else InventoryGui.instance.OnCraftPressed();
    }

    static void Drawer(DrawerContainer drawer, string[] a)
    {
        // "one" and "clear" make the same call; per the usage, it takes one item, or clears the
        // drawer when it is empty.
        bool used = a[2] switch
        {
            "deposit" when a.Length > 3 => drawer.UseItem(player, player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab == Item(a[3]).gameObject) ?? throw new ArgumentException("the player has no " + a[3])),
            "deposit" => drawer.ProcessInputInternal(player, true, false),
            "withdraw" => drawer.ProcessInputInternal(player, false, false),
            "one" or "clear" => drawer.ProcessInputInternal(player, false, true),
            _ => throw new ArgumentException("usage: drawer <name> deposit [item] | withdraw | one | clear")
        };
        Out.WriteLine("  drawer " + (used ? "used" : "refused"));
    }

    // Settings bound through a plug-in's Config (as a configuration manager finds them), else a
    // plug-in's static setting (ItemDrawers keeps its settings so).
    static void Set(string key, string value)
    {
        // Within each plug-in, config entries are searched before static properties, and the first
        // match sets the value and returns.
        foreach (BaseUnityPlugin plugin in Plugins)
        {
            foreach (ConfigEntryBase entry in plugin.Config.Values)
                if (string.Equals(entry.Definition.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    // The text is converted to the type of the current value, so "5" becomes an
                    // int and "true" a bool; a failed conversion throws and is printed as an
                    // error.
                    entry.BoxedValue = Convert.ChangeType(value, entry.BoxedValue.GetType(), CultureInfo.InvariantCulture);
                    Out.WriteLine("  " + plugin.Info.Metadata.GUID + " " + entry.Definition + " = " + entry.BoxedValue);
                    return;
                }
            // Only public static properties are considered, matched without regard to case;
            // read-only ones are skipped.
            PropertyInfo property = plugin.GetType().GetProperty(key, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite) continue;
            property.SetValue(null, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            Out.WriteLine("  " + plugin.Info.Metadata.GUID + " " + property.Name + " = " + property.GetValue(null));
            return;
        }
        throw new ArgumentException("unknown setting '" + key + "'");
    }

    // RunicAutomation's checkpoint is internal: the host reaches it by reflection.
    static void Checkpoint()
    {
        // Passing true makes a missing type throw rather than return null.
        MethodInfo save = Type.GetType("RunicAutomation.Operations.CharacterOperationCheckpoint, RunicAutomation", true).GetMethod("SaveAndVerify", BindingFlags.Static | BindingFlags.NonPublic);
        object[] args = { player, null };
        // After Invoke, the second slot holds the method's out value, which is printed when the
        // checkpoint fails.
        Out.WriteLine((bool)save.Invoke(null, args) ? "  character saved and verified" : "  checkpoint failed: " + args[1]);
    }

    static void Show(string[] a)
    {
        // "messages" and "log" are matched case-sensitively. log shows the last 20 lines by
        // default, and Count rejects 0.
        if (a.Length > 1 && a[1] == "messages") foreach (string message in MessageHud.instance.m_messages) Out.WriteLine("  " + message);
        else if (a.Length > 1 && a[1] == "log") foreach (string line in Debug.Lines.TakeLast(a.Length > 2 ? Count(a[2]) : 20)) Out.WriteLine("  " + line);
        else
        {
            // The filter is every word after show joined by single spaces, matched
            // case-insensitively against "key: value"; "show chest" lists every entry containing
            // chest.
            var shown = Snapshot().Where(e => a.Length < 2 || (e.Key + ": " + e.Value).Contains(string.Join(" ", a.Skip(1)), StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (var entry in shown) Out.WriteLine("  " + entry.Key + ": " + entry.Value);
            if (shown.Length == 0) Out.WriteLine("  (nothing)");
        }
    }

    static void Flush()
    {
        // Lines are read under the list's lock, and each is printed once because logged persists
        // between calls.
        lock (Debug.Lines)
            for (; logged < Debug.Lines.Count; logged++) Out.WriteLine("  log " + Debug.Lines[logged]);
    }

    // What the player and every object of the world hold, by a name for each object.
    static SortedDictionary<string, string> Snapshot()
    {
        var state = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Before the world exists, or without a player, the snapshot is empty.
        if (ZDOMan.instance == null || player == null) return state;
        state["player"] = Describe(player.GetInventory()) + ", save notices shown " + Hud.instance.m_saveNotices;
        foreach (GameObject item in Objects())
        {
            // Players are skipped because the local player already has its own "player" entry.
            if (item.GetComponent<Player>() != null) continue;
            ZDO zdo = item.GetComponent<ZNetView>().GetZDO();
            if (!Numbers.TryGetValue(zdo.m_uid, out int number)) Numbers[zdo.m_uid] = number = Numbers.Count + 1;
            string name = Names.FirstOrDefault(n => n.Value == zdo.m_uid).Key;
            // Keys look like "box piece_chest_wood#3", or "piece_chest_wood#3" for an object with
            // no name.
            state[(name != null ? name + " " : "") + Utils.GetPrefabName(item) + "#" + number] = Describe(item, zdo);
        }
        return state;
    }

    static string Describe(GameObject item, ZDO zdo)
    {
        // "0.#" keeps at most one decimal and drops a trailing zero, so 2.0 prints as 2 and 1.26
        // as 1.3.
        string text = string.Format(CultureInfo.InvariantCulture, "at ({0:0.#}, {1:0.#})", zdo.GetPosition().x, zdo.GetPosition().z);
        if (item.GetComponent<ItemDrop>() is ItemDrop drop)
            text = "on the ground, " + zdo.GetInt(ZDOVars.s_stack, drop.m_itemData.m_stack) + " " + text + (zdo.GetString("runic.inventory.world-drop.v1").Length > 0 ? " (managed)" : "");
        else if (item.GetComponent<DrawerContainer>() != null)
        {
            string payload = zdo.GetString("items");
            var pkg = payload.Length == 0 ? null : new ZPackage(payload);
            // An empty payload means an empty drawer. Otherwise, a leading int of 0 is followed by
            // the item name and its count, printed as "Wood x12"; any other leading int also shows
            // as empty.
            string kind = pkg == null ? "" : (pkg.ReadInt() == 0 ? pkg.ReadString() : "");
            text = (kind.Length == 0 ? "empty" : kind + " x" + pkg.ReadInt()) + " " + text;
        }
        else if (item.GetComponent<Container>() is Container chest) text = Describe(chest.GetInventory()) + " " + text;
        if (item.GetComponent<CookingStation>() is CookingStation cooking)
            text = "slots [" + string.Join(", ", Enumerable.Range(0, cooking.m_slots).Select(i => zdo.GetString("slot" + i))) + "] " + text;
        // Fuel is shown only for cooking stations that take fuel, smelters and fireplaces.
        if (item.GetComponent<CookingStation>()?.m_fuelItem != null || item.GetComponent<Smelter>() != null || item.GetComponent<Fireplace>() != null)
            text = "fuel " + zdo.GetFloat("fuel") + " " + text;
        return text;
    }

    /// <summary>
    /// Stacks are grouped by drop prefab name, or by shared name when there is no prefab, and their
    /// counts summed; stacks of 50 and 10 Wood print as "Wood x60".
    /// </summary>
    static string Describe(Inventory inventory) =>
        inventory.NrOfItems() == 0 ? "empty" : string.Join(", ", inventory.GetAllItems().GroupBy(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name).Select(g => g.Key + " x" + g.Sum(i => i.m_stack)));
}

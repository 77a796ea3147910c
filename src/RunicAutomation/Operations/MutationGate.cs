using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RunicAutomation.Operations;

/// <summary>
/// Which operation is being planned or applied right now, and which world objects unfinished
/// operations hold. LiveChestWorld sets both; they live in SharedState so every copy sees them.
/// </summary>
internal static class MutationGate
{
    private static StrongBox<string> Active => SharedState.Get("operations.mutation-gate.current.v1", () => new StrongBox<string>());
    private static HashSet<object> Blocked => SharedState.Get("operations.mutation-gate.blocked.v1", () => new HashSet<object>());

    /// The key of the operation being planned or applied, or null when none is.
    internal static string Current { get => Active.Value; set => Active.Value = value; }
    internal static bool IsBlocked(object key) => Blocked.Contains(key);
    internal static void Block(object key) => Blocked.Add(key);
    internal static void Release(object key) => Blocked.Remove(key);
    internal static void EndSession() { Current = null; Blocked.Clear(); }

    /// Writes one diagnostic line to the log.
    internal static void Report(string line) => Debug.Log("Runic inventory diagnostics: " + line);
}

/// <summary>
/// Resolves a container's network view and says whether this peer may write the container now.
/// </summary>
internal static class ContainerAuthority
{
    /// <summary>
    /// Views are cached per container; a destroyed view compares equal to null and is looked up
    /// again.
    /// </summary>
    private static Dictionary<Container, ZNetView> Views => SharedState.Get("operations.container-views.v1", () => new Dictionary<Container, ZNetView>());

    internal static ZNetView View(Container chest)
    {
        if (chest == null) return null;
        if (!Views.TryGetValue(chest, out var view) || view == null) Views[chest] = view = chest.GetComponent<ZNetView>();
        return view;
    }

    /// <summary>
    /// Writable needs a valid view owned here and a loaded inventory; a chest an unfinished
    /// operation holds is writable only when allowBlocked is set.
    /// </summary>
    internal static bool Writable(Container chest, bool allowBlocked)
    {
        var view = View(chest);
        if (view == null || !view.IsValid() || !view.IsOwner() || chest.GetInventory() == null) return false;
        var id = view.GetZDO().m_uid;
        return allowBlocked || !MutationGate.IsBlocked(id) && !MutationGate.IsBlocked("valheim.zdo:" + id);
    }

    internal static void Clear() => Views.Clear();
}

/*
 * Names the modded containers that material requests may draw from. The core's list match never
 * treats a bare "*" as a wildcard, so "*" is expanded here into every drawer prefab the scene knows.
 */
using System;
using System.Linq;
using RunicAutomation.Operations;

namespace Runic.Compatibility;

internal static class ModdedContainerCompatibility
{
    internal static string PullIds(string configured)
    {
        var ids = (configured ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(id => id.Trim()).ToList();
        if (ids.Remove("*") && ZNetScene.instance != null) ids.AddRange(ZNetScene.instance.m_prefabs.Where(p => p != null && ManagedDrawerInventory.IsDrawer(p.GetComponent<Container>())).Select(p => p.name));
        return string.Join(",", ids);
    }
}

// Stand-in for the RunicAgriculture mod's seed sources: the player's bag first, then the chests
// within range, each a ResourceSource; the planting count they cover (the preview) and the checks
// that a source may still be drawn from.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RunicAgriculture.Integration
{
    public static class NearbySeedResourceService
    {
        public sealed class ResourceSource
        {
            public ResourceSource(Inventory inventory, Container container, ZDOID id, float distance)
            {
                Inventory = inventory;
                Container = container;
                Id = id;
                Distance = distance;
            }

            public Inventory Inventory { get; }
            public Container Container { get; }
            public ZDOID Id { get; }
            public float Distance { get; }
        }

        public static List<ResourceSource> ResolveSources(Player player, float rangeMeters)
        {
            var sources = new List<ResourceSource> { new ResourceSource(player.GetInventory(), null, ZDOID.None, 0f) };
            Vector3 at = player.transform.position;
            foreach (ZDO zdo in ZDOMan.instance.GetObjects().Where(z => (z.GetPosition() - at).sqrMagnitude <= rangeMeters * rangeMeters).OrderBy(z => (z.GetPosition() - at).sqrMagnitude))
            {
                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                Container container = instance == null ? null : instance.GetComponent<Container>();
                if (container != null && container.GetInventory() != null)
                    sources.Add(new ResourceSource(container.GetInventory(), container, zdo.m_uid, Vector3.Distance(zdo.GetPosition(), at)));
            }
            return sources;
        }

        /// <summary>Whole plantings of the piece that the sources in range cover.</summary>
        public static int AvailablePlantings(Player player, Piece piece, float rangeMeters) => Plantings(piece, ResolveSources(player, rangeMeters), player);

        internal static int Plantings(Piece piece, List<ResourceSource> sources, Player player)
        {
            var usable = sources.Where(s => SourceIsCurrent(s, player) && SourceAuthorityStillCurrent(s, player)).ToArray();
            var needs = piece.m_resources.Where(r => r.m_resItem != null).ToArray();
            return needs.Length == 0 ? int.MaxValue : needs.Min(r => usable.Sum(s => Count(s.Inventory, r.m_resItem.name)) / Math.Max(1, r.GetAmount(0)));
        }

        /// <summary>The bag is the player's own; a chest is still in the world.</summary>
        public static bool SourceIsCurrent(ResourceSource source, Player player) =>
            (object)source.Container == null ? source.Inventory == player.GetInventory() : source.Container != null && source.Container.GetInventory() == source.Inventory;

        /// <summary>This session may change the source: a living player's bag, a chest it owns.</summary>
        public static bool SourceAuthorityStillCurrent(ResourceSource source, Player player) =>
            (object)source.Container == null ? !player.IsDead() : source.Container.GetComponent<ZNetView>().IsOwner();

        internal static int Count(Inventory inventory, string name) => inventory.GetAllItems().Where(i => !i.m_equipped && i.m_dropPrefab?.name == name).Sum(i => i.m_stack);
    }
}

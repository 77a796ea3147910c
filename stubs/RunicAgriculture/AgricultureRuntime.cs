// Stand-in for the RunicAgriculture mod's planting runtime and plug-in: a batch plants the chosen
// crop piece at each requested position, taking each planting's seeds from the seed sources, as
// far as the seed budget (plantings the sources covered when last counted) goes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace RunicAgriculture.Integration
{
    public class AgricultureRuntime
    {
        public float m_rangeMeters = 10f;
        private int _seedBudget;
        private float _seedBudgetExpiresAt;
        // Positions the last batch could not plant; a batch with no positions tries them again.
        private readonly List<Vector3> _replant = new List<Vector3>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ExecuteBatch(Player player, Piece piece, string expectedCropId, IReadOnlyList<Vector3> requested, Quaternion rotation)
        {
            // A batch plants only the crop the player chose.
            if (player == null || piece == null || (!string.IsNullOrEmpty(expectedCropId) && Utils.GetPrefabName(piece.gameObject) != expectedCropId)) return 0;
            var positions = requested.Count > 0 ? requested.ToArray() : _replant.ToArray();
            var sources = NearbySeedResourceService.ResolveSources(player, m_rangeMeters);
            if (Time.time >= _seedBudgetExpiresAt)
            {
                _seedBudget = NearbySeedResourceService.Plantings(piece, sources, player);
                _seedBudgetExpiresAt = Time.time + 1f;
            }
            int planted = 0;
            _replant.Clear();
            foreach (Vector3 position in positions)
            {
                if (planted >= _seedBudget || !Take(piece, sources, player)) { _replant.Add(position); continue; }
                UnityEngine.Object.Instantiate(piece.gameObject, position, rotation);
                planted++;
            }
            _seedBudget -= planted;
            return planted;
        }

        // One planting's requirements, from the sources in order; nothing is taken unless all are there.
        private static bool Take(Piece piece, List<NearbySeedResourceService.ResourceSource> sources, Player player)
        {
            var usable = sources.Where(s => NearbySeedResourceService.SourceIsCurrent(s, player) && NearbySeedResourceService.SourceAuthorityStillCurrent(s, player)).ToArray();
            var needs = piece.m_resources.Where(r => r.m_resItem != null).ToArray();
            if (needs.Any(r => usable.Sum(s => NearbySeedResourceService.Count(s.Inventory, r.m_resItem.name)) < r.GetAmount(0))) return false;
            foreach (Piece.Requirement need in needs)
            {
                int left = need.GetAmount(0);
                foreach (var source in usable)
                    foreach (ItemDrop.ItemData item in source.Inventory.GetAllItems().Where(i => !i.m_equipped && i.m_dropPrefab?.name == need.m_resItem.name).ToArray())
                    {
                        int take = Math.Min(left, item.m_stack);
                        if (take > 0 && source.Inventory.RemoveItem(item, take)) left -= take;
                    }
            }
            return true;
        }
    }

    [BepInPlugin("RunicAgriculture", "RunicAgriculture", "1.0.0")]
    public class AgriculturePlugin : BaseUnityPlugin
    {
        public static AgricultureRuntime Runtime { get; private set; }

        private void Awake() => Runtime = new AgricultureRuntime();
    }
}

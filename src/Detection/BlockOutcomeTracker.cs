/*
 * Remembers, per HitData, which Humanoid blocked it and whether the blocking item was a shield, so
 * later damage handling can ask about that exact defender. Entries sit in a weak table and do not
 * keep the HitData alive; callers record during blocking and clear once the hit has been handled.
 */
using System.Runtime.CompilerServices;

namespace Weaponbreaker.Breaker.Detection
{
    internal static class BlockOutcomeTracker
    {
        private sealed class Outcome
        {
            internal Outcome(Humanoid defender, bool usedShield)
            {
                Defender = defender;
                UsedShield = usedShield;
            }

            internal Humanoid Defender { get; }
            internal bool UsedShield { get; }
        }

        private static readonly ConditionalWeakTable<HitData, Outcome> Outcomes = new ConditionalWeakTable<HitData, Outcome>();

        internal static void Record(Humanoid defender, HitData hit, ItemDrop.ItemData blocker)
        {
            // ConditionalWeakTable.Add throws when the key already exists, so a reused HitData
            // must be removed first.
            Clear(hit);
            Outcomes.Add(hit, new Outcome(defender, blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield));
        }

        internal static bool WasBlockedBy(Humanoid defender, HitData hit)
        {
            return Outcomes.TryGetValue(hit, out var outcome) && ReferenceEquals(outcome.Defender, defender);
        }

        internal static bool WasBlockedByShield(Character defender, HitData hit)
        {
            return Outcomes.TryGetValue(hit, out var outcome) &&
                ReferenceEquals(outcome.Defender, defender) &&
                outcome.UsedShield;
        }

        internal static void Clear(HitData hit) => Outcomes.Remove(hit);
    }
}

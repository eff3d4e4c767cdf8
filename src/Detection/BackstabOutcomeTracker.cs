/*
 * Remembers, per HitData, which Character had the native backstab bonus applied, so a later check
 * can confirm it for that exact target; the weak table drops an entry once its HitData is
 * collected.
 */
using System.Runtime.CompilerServices;

namespace Weaponbreaker.Breaker.Detection
{
    internal static class BackstabOutcomeTracker
    {
        private static readonly ConditionalWeakTable<HitData, Character> Outcomes = new ConditionalWeakTable<HitData, Character>();

        internal static void Record(Character target, HitData hit)
        {
            Clear(hit);
            Outcomes.Add(hit, target);
        }

        internal static bool WasApplied(Character target, HitData hit)
        {
            return Outcomes.TryGetValue(hit, out var recorded) && ReferenceEquals(recorded, target);
        }

        internal static void Clear(HitData hit) => Outcomes.Remove(hit);
    }
}

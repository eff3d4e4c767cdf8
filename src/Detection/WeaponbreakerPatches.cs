/*
 * Hooks the game's combat, projectile, monster AI and item loading code with Harmony and forwards
 * events to the battle and weapon-state services. Transpilers inject calls that record a
 * successful block or a native backstab on the HitData being processed. The RPC_Damage prefix
 * clears stale records and snapshots health; the postfix reads and clears them, then reports real
 * health loss. Initialize must run before any hook fires; after Shutdown the service calls are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Services.Disarming;
using Weaponbreaker.Breaker.Services.Weapons;

namespace Weaponbreaker.Breaker.Detection
{
    internal static class WeaponbreakerPatches
    {
        private static BattleService _battleService;
        private static WeaponStateService _weaponState;
        private static WeaponbreakerConfigSync _configSync;
        private static ManualLogSource _logger;
        /// <summary>
        /// Realtime before which LogFailure suppresses further errors.
        /// </summary>
        private static float _nextErrorLog;

        public static void Initialize(BattleService battleService, WeaponStateService weaponState, WeaponbreakerConfigSync configSync,
            ManualLogSource logger)
        {
            _battleService = battleService ?? throw new ArgumentNullException(nameof(battleService));
            _weaponState = weaponState ?? throw new ArgumentNullException(nameof(weaponState));
            _configSync = configSync ?? throw new ArgumentNullException(nameof(configSync));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Nulls the shared references; the hooks test them, or GameplayReady through _configSync,
        /// and skip their service calls when they are null.
        /// </summary>
        public static void Shutdown()
        {
            _battleService = null;
            _weaponState = null;
            _configSync = null;
            _logger = null;
        }

        /// <summary>
        /// A missing target only logs a warning and skips that patch, while a transpiler that
        /// cannot find its single anchor throws while the patch is applied.
        /// </summary>
        public static void ApplyPatches(Harmony harmony)
        {
            Patch(harmony, AccessTools.Method(typeof(Humanoid), "BlockAttack",
                new[] { typeof(HitData), typeof(Character) }), postfixName: nameof(HumanoidBlockAttackPostfix),
                transpilerName: nameof(HumanoidBlockAttackTranspiler));
            Patch(harmony, AccessTools.Method(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) }),
                postfixName: null, prefixName: nameof(CharacterDamagePrefix));
            Patch(harmony, AccessTools.Method(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) }),
                postfixName: nameof(CharacterRpcDamagePostfix), prefixName: nameof(CharacterRpcDamagePrefix),
                transpilerName: nameof(CharacterRpcDamageTranspiler));
            Patch(harmony, AccessTools.Method(typeof(Projectile), "OnHit", null),
                postfixName: null, transpilerName: nameof(ProjectileOnHitTranspiler));
            Patch(harmony, AccessTools.Method(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) }),
                postfixName: null, prefixName: nameof(MonsterAIUpdateAIPrefix));
            Patch(harmony, AccessTools.Method(typeof(ItemDrop), "Load", null),
                postfixName: nameof(ItemDropLoadPostfix));
        }

        private static void Patch(Harmony harmony, MethodBase original, string postfixName, string prefixName = null,
            string transpilerName = null)
        {
            if (original == null)
            {
                // The warning names the postfix or prefix, so the transpiler-only Projectile.OnHit
                // target is reported as 'unknown'.
                _logger?.LogWarning($"Could not find a patch target for '{postfixName ?? prefixName ?? "unknown"}'.");
                return;
            }

            var postfix = postfixName == null ? null : new HarmonyMethod(typeof(WeaponbreakerPatches), postfixName);
            var prefix = prefixName == null ? null : new HarmonyMethod(typeof(WeaponbreakerPatches), prefixName);
            var transpiler = transpilerName == null ? null : new HarmonyMethod(typeof(WeaponbreakerPatches), transpilerName);
            harmony.Patch(original, prefix: prefix, postfix: postfix, transpiler: transpiler);
        }

        /// <summary>
        /// After each call to HitData.BlockDamage(float), pushes this (the defending Humanoid) and
        /// the hit argument and calls RecordSuccessfulBlock, which returns void and leaves the
        /// stack as it was. Exactly one match is required; zero or several matches make it throw
        /// instead of hooking an unexpected place.
        /// </summary>
        private static IEnumerable<CodeInstruction> HumanoidBlockAttackTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var blockDamage = typeof(HitData).GetMethod(nameof(HitData.BlockDamage), new[] { typeof(float) });
            var record = typeof(WeaponbreakerPatches).GetMethod(nameof(RecordSuccessfulBlock), BindingFlags.NonPublic | BindingFlags.Static);
            var patched = new List<CodeInstruction>();
            int matches = 0;
            foreach (var instruction in instructions)
            {
                patched.Add(instruction);
                if (!instruction.Calls(blockDamage))
                    continue;

                patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
                patched.Add(new CodeInstruction(OpCodes.Ldarg_1));
                patched.Add(new CodeInstruction(OpCodes.Call, record));
                matches++;
            }

            if (matches != 1)
                throw new InvalidOperationException("Could not identify the unique successful block branch in Humanoid.BlockAttack.");

            return patched;
        }

        /// <summary>
        /// Finds an ApplyModifier call whose argument was loaded straight from m_backstabBonus and,
        /// after it, passes this Character and argument 2 to RecordBackstab; argument 2 is the
        /// HitData because argument 1 is the long sender.
        /// </summary>
        private static IEnumerable<CodeInstruction> CharacterRpcDamageTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var applyModifier = typeof(HitData).GetMethod(nameof(HitData.ApplyModifier), new[] { typeof(float) });
            var backstabBonus = typeof(HitData).GetField(nameof(HitData.m_backstabBonus));
            var record = typeof(WeaponbreakerPatches).GetMethod(nameof(RecordBackstab), BindingFlags.NonPublic | BindingFlags.Static);
            var patched = new List<CodeInstruction>();
            CodeInstruction previous = null;
            int matches = 0;
            foreach (var instruction in instructions)
            {
                patched.Add(instruction);
                if (instruction.Calls(applyModifier) && previous != null && previous.LoadsField(backstabBonus))
                {
                    patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    patched.Add(new CodeInstruction(OpCodes.Ldarg_2));
                    patched.Add(new CodeInstruction(OpCodes.Call, record));
                    matches++;
                }
                // Nops are not kept as the predecessor, so a nop between the field load and the
                // call does not hide the match.
                if (instruction.opcode != OpCodes.Nop) previous = instruction;
            }

            if (matches != 1)
                throw new InvalidOperationException("Could not identify the unique native backstab damage branch.");
            return patched;
        }

        /// <summary>
        /// Runs inside RPC_Damage right after the backstab multiplier is applied; the RPC_Damage
        /// postfix reads and clears the record.
        /// </summary>
        private static void RecordBackstab(Character target, HitData hit)
        {
            try { if (_configSync?.GameplayReady == true) BackstabOutcomeTracker.Record(target, hit); }
            catch (Exception exception) { LogFailure("backstab tracking", exception); }
        }

        /// <summary>
        /// At the IDestructible.Damage call the stack holds the target and the HitData. Dup copies
        /// the HitData, Ldarg_0 adds the projectile, and PrepareBowHit consumes both, leaving the
        /// original two values for the call. The call's labels move onto the Dup so branches that
        /// jump to the call still pass through the hook.
        /// </summary>
        private static IEnumerable<CodeInstruction> ProjectileOnHitTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var damage = typeof(IDestructible).GetMethod(nameof(IDestructible.Damage), new[] { typeof(HitData) });
            var prepare = typeof(WeaponbreakerPatches).GetMethod(nameof(PrepareBowHit), BindingFlags.NonPublic | BindingFlags.Static);
            var patched = new List<CodeInstruction>();
            int matches = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(damage))
                {
                    var dup = new CodeInstruction(OpCodes.Dup);
                    dup.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    patched.Add(dup);
                    patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    patched.Add(new CodeInstruction(OpCodes.Call, prepare));
                    matches++;
                }
                patched.Add(instruction);
            }
            if (matches != 1) throw new InvalidOperationException("Could not identify the unique projectile damage dispatch.");
            return patched;
        }

        private static void PrepareBowHit(HitData hit, Projectile projectile)
        {
            // Only ranged hits with the Bows skill are changed.
            if (!hit.m_ranged || hit.m_skill != Skills.SkillType.Bows) return;
            try
            {
                // m_originalHitData is private and read by reflection; if the field is missing the
                // result is null and the hit is left unchanged.
                var original = typeof(Projectile).GetField("m_originalHitData",
                        BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(projectile) as HitData;
                // A finite skill level is clamped into 0..100 before copying, so 120 becomes 100
                // and -5 becomes 0; NaN or infinity leaves the hit alone.
                if (original != null && original.m_skill == Skills.SkillType.Bows &&
                    !float.IsNaN(original.m_skillLevel) && !float.IsInfinity(original.m_skillLevel))
                    hit.m_skillLevel = UnityEngine.Mathf.Clamp(original.m_skillLevel, 0f, 100f);
            }
            catch (Exception exception) { LogFailure("bow hit metadata", exception); }
        }

        /// <summary>
        /// The current blocker comes from the non-public GetCurrentBlocker; when it returns no
        /// ItemData nothing is recorded, and the postfix then does not treat the hit as blocked by
        /// this defender.
        /// </summary>
        private static void RecordSuccessfulBlock(Humanoid defender, HitData hit)
        {
            if (_configSync?.GameplayReady != true) return;
            try
            {
                var method = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
                if (method.Invoke(defender, null) is ItemDrop.ItemData blocker)
                    BlockOutcomeTracker.Record(defender, hit, blocker);
            }
            catch (Exception exception) { LogFailure("block tracking", exception); }
        }

        /// <summary>
        /// A perfect parry needs a true result, a block recorded for this defender and hit, an
        /// attacker, and ___m_blockTimer in [0, 0.25): a timer of 0.1 passes, while 0.25 or -1
        /// fails.
        /// </summary>
        private static void HumanoidBlockAttackPostfix(Humanoid __instance, HitData hit, Character attacker, bool __result, float ___m_blockTimer)
        {
            if (_configSync?.GameplayReady != true || _battleService == null || !__result || hit == null ||
                !BlockOutcomeTracker.WasBlockedBy(__instance, hit) ||
                attacker == null || ___m_blockTimer < 0f || ___m_blockTimer >= 0.25f)
                return;

            var getBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
            var blocker = getBlocker?.Invoke(__instance, null) as ItemDrop.ItemData;
            // The blocker must also give a timed-block bonus above 1. A ranged hit counts only
            // when the attacker is a Humanoid that FulingSpearParry.IsSupported accepts.
            if (blocker?.m_shared == null || blocker.m_shared.m_timedBlockBonus <= 1f ||
                (hit.m_ranged && !(attacker is Humanoid attackerHumanoid &&
                    FulingSpearParry.IsSupported(attackerHumanoid))))
            {
                return;
            }

            _logger?.LogInfo($"Perfect parry detected: attacker='{attacker.name}', blockerType={blocker.m_shared.m_itemType}, blockTimer={___m_blockTimer:F3}, fulingSpearProjectile={hit.m_ranged}.");
            try { _battleService.OnPerfectParry(__instance, hit, attacker, blocker); }
            catch (Exception exception) { LogFailure("parry handling", exception); }
        }

        /// <summary>
        /// Runs before Character.Damage so ScaleDisarmedEnemyDamage can change the hit before the
        /// game uses it.
        /// </summary>
        private static void CharacterDamagePrefix(HitData hit)
        {
            try { if (_configSync?.GameplayReady == true) _weaponState?.ScaleDisarmedEnemyDamage(hit); }
            catch (Exception exception) { LogFailure("damage scaling", exception); }
        }

        /// <summary>
        /// Stores health in __state for the postfix and removes any record left on this HitData by
        /// an earlier pass, so the postfix sees only blocks and backstabs recorded during this
        /// call.
        /// </summary>
        private static void CharacterRpcDamagePrefix(Character __instance, HitData hit, out float __state)
        {
            __state = __instance.GetHealth();
            if (hit != null)
            {
                BlockOutcomeTracker.Clear(hit);
                BackstabOutcomeTracker.Clear(hit);
            }
        }

        private static void CharacterRpcDamagePostfix(Character __instance, HitData hit, float __state)
        {
            if (hit == null || _configSync?.GameplayReady != true) return;

            // Both outcomes are read before clearing, and the records are removed even when no
            // damage follows.
            bool blockedByShield = BlockOutcomeTracker.WasBlockedByShield(__instance, hit);
            bool nativeBackstab = BackstabOutcomeTracker.WasApplied(__instance, hit);
            BlockOutcomeTracker.Clear(hit);
            BackstabOutcomeTracker.Clear(hit);

            // A drop of more than 0.001 counts: 100 to 99.9995 is ignored, while 100 to 99 is
            // reported.
            if (_battleService == null || __instance.GetHealth() >= __state - .001f)
                return;

            try
            {
                var attacker = hit.GetAttacker();
                if (attacker != null)
                    _battleService.OnHealthReduced(__instance, hit, attacker, blockedByShield, nativeBackstab);
            }
            catch (Exception exception) { LogFailure("damage handling", exception); }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original UpdateAI, which happens only when
        /// TryReturnToDroppedWeapon reports true for this Humanoid. A missing Humanoid, an unready
        /// config or an exception leave the game's AI running.
        /// </summary>
        private static bool MonsterAIUpdateAIPrefix(MonsterAI __instance)
        {
            if (_weaponState == null || _configSync?.GameplayReady != true) return true;
            try
            {
                var character = __instance.GetComponent<Humanoid>();
                return character == null || !_weaponState.TryReturnToDroppedWeapon(character);
            }
            catch (Exception exception)
            {
                LogFailure("AI handling", exception);
                return true;
            }
        }

        /// <summary>
        /// Unlike the combat hooks, this does not wait for GameplayReady; it applies the pickup
        /// policy whenever the weapon service is set.
        /// </summary>
        private static void ItemDropLoadPostfix(ItemDrop __instance)
        {
            try { _weaponState?.ApplyPickupPolicy(__instance); }
            catch (Exception exception) { LogFailure("item marker handling", exception); }
        }

        /// <summary>
        /// Logs at most one error per 10 seconds of real time and drops the rest; an error at 3 s
        /// blocks further logging until 13 s.
        /// </summary>
        private static void LogFailure(string operation, Exception exception)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < _nextErrorLog) return;
            _nextErrorLog = now + 10f;
            _logger?.LogError($"Weaponbreaker {operation} failed; vanilla processing continues: {exception}");
        }
    }
}

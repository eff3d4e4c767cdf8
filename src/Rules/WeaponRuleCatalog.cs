/*
 * Maps a character and its weapon to a rule by matching normalized prefab and item names against
 * fixed tables. The enemy lookup runs first and yields an EnemyDefinition. The weapon lookup then
 * keeps only rules whose EnemyId equals that definition's Id and takes the first rule with a name
 * part contained in one of the weapon's names. Both tables are searched in order with
 * FirstOrDefault, so earlier entries win and list order affects results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Weaponbreaker.Breaker.Rules
{
    internal sealed class WeaponRuleCatalog
    {
        /// <summary>
        /// Entries with prefab aliases match only an exact normalized name; the others match when
        /// the name contains EnemyPrefabPart. Because alias matches are exact, GoblinBrute does not
        /// match the Fuling entry's Goblin alias and goes on to FulingBerserker.
        /// </summary>
        private readonly IReadOnlyList<EnemyDefinition> _enemies = new[]
        {
            new EnemyDefinition("Skeleton","Skeleton",true,.56f,.1f,.15f),
            new EnemyDefinition("Draugr","Draugr",true,.52f,.12f,.2f),
            Goblin("Fuling",.48f,"Goblin","GoblinArcher","Fuling"),
            Goblin("FulingShaman",.44f,"GoblinShaman","FulingShaman"),
            Goblin("FulingBerserker",.4f,"GoblinBrute","FulingBerserker"),
            Goblin("FulingHildir",.36f,"GoblinBrute_Hildir","GoblinBruteBros","GoblinBruteBros_nochest","GoblinShaman_Hildir","GoblinShaman_Hildir_nochest"),
            Goblin("FulingDeepNorth",.36f,"GoblinDeepNorth"),
            new EnemyDefinition("Charred","Charred",true,.36f,.25f,.35f),
            new EnemyDefinition("Dvergr","Dvergr",true,.4f,.22f,.3f,prefabAliases:new[]{"Dverger","DvergerMage","Dvergr","DvergerDeepNorth"}),
            new EnemyDefinition("Boar","Boar",false,0,.05f),
            new EnemyDefinition("Deathsquito","Deathsquito",false,0,.08f),
            new EnemyDefinition("Leech","Leech",false,0,.08f),
            new EnemyDefinition("Neck","Neck",false,0,.05f),
            new EnemyDefinition("Greydwarf","Greydwarf",false,0,.05f),
            new EnemyDefinition("Troll","Troll",false,0,.15f),
            new EnemyDefinition("Wolf","Wolf",false,0,.08f),
            new EnemyDefinition("Lox","Lox",false,0,.18f)
        };

        /// <summary>
        /// Materialized once, so the CreateRules iterator does not rerun on each lookup; it yields
        /// 29 rules.
        /// </summary>
        private readonly IReadOnlyList<WeaponRule> _rules = CreateRules().ToArray();

        /// <summary>
        /// Builds a Fuling-family entry with prefab part Goblin and fixed .2 and .25 values. Every
        /// id except Fuling also gets Fuling as an extra argument, while Fuling itself gets null.
        /// The listed prefab names go in the last argument.
        /// </summary>
        private static EnemyDefinition Goblin(string id, float chance, params string[] prefabs) =>
            new EnemyDefinition(id, "Goblin", true, chance, .2f, .25f, id == "Fuling" ? null : "Fuling", prefabs);

        public IReadOnlyList<EnemyDefinition> Enemies => _enemies;

        public IReadOnlyList<WeaponRule> Rules => _rules;

        public bool TryResolveEnemy(Character enemy, out EnemyDefinition definition)
        {
            return TryResolveEnemyPrefab(GetPrefabName(enemy), out definition);
        }

        internal bool TryResolveEnemyPrefab(string prefabName, out EnemyDefinition definition)
        {
            // Strips (Clone), then drops case, spaces, underscores and hyphens:
            // Skeleton_Poison(Clone) becomes skeletonpoison, which contains skeleton and resolves
            // to the Skeleton entry.
            var enemyName = Normalize(prefabName.Replace("(Clone)", string.Empty));
            definition = _enemies.FirstOrDefault(candidate => candidate.PrefabAliases.Count > 0
                ? candidate.PrefabAliases.Any(alias => enemyName == Normalize(alias))
                : enemyName.IndexOf(Normalize(candidate.EnemyPrefabPart), StringComparison.Ordinal) >= 0);
            return definition != null;
        }

        public bool TryResolve(Character enemy, ItemDrop.ItemData weapon, out WeaponRule rule)
        {
            return TryResolveWeapon(GetPrefabName(enemy), GetWeaponNames(weapon), out rule);
        }

        internal bool TryResolveWeapon(string enemyPrefab, IEnumerable<string> names, out WeaponRule rule)
        {
            if (!TryResolveEnemyPrefab(enemyPrefab, out var definition))
            {
                rule = null;
                return false;
            }

            // Blank names are discarded after normalization; if none remain, no rule can match.
            var weaponNames = names.Select(Normalize).Where(name => !string.IsNullOrWhiteSpace(name)).ToArray();
            // Name parts are normalized the same way before the containment test, so
            // GoblinShaman_attack_fireball is compared as goblinshamanattackfireball.
            rule = _rules.FirstOrDefault(candidate =>
                candidate.EnemyId == definition.Id &&
                weaponNames.Any(name => candidate.WeaponNameParts.Any(part =>
                    name.IndexOf(Normalize(part), StringComparison.Ordinal) >= 0)));
            return rule != null;
        }

        private static string GetPrefabName(Character character)
        {
            return character.name.Replace("(Clone)", string.Empty);
        }

        /// <summary>
        /// Yields the shared item name, then the drop prefab name, skipping either when it is blank
        /// or absent.
        /// </summary>
        private static IEnumerable<string> GetWeaponNames(ItemDrop.ItemData weapon)
        {
            string sharedName = weapon.m_shared?.m_name;
            if (!string.IsNullOrWhiteSpace(sharedName))
                yield return sharedName;

            if (weapon.m_dropPrefab != null && !string.IsNullOrWhiteSpace(weapon.m_dropPrefab.name))
                yield return weapon.m_dropPrefab.name;
        }

        private static string Normalize(string value)
        {
            return value.ToLower(CultureInfo.InvariantCulture).Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
        }

        /// <summary>
        /// The second argument of each rule repeats an enemy Id used in _enemies.
        /// </summary>
        private static IEnumerable<WeaponRule> CreateRules()
        {
            yield return new WeaponRule("SkeletonSword", "Skeleton", "Skeleton", "sword", "SwordBronze", .56f, .05f, false);
            yield return new WeaponRule("SkeletonMace", "Skeleton", "Skeleton", "mace", "MaceIron", .56f, .1f, false);
            yield return new WeaponRule("DraugrAxe", "Draugr", "Draugr", "axe", "AxeIron", .52f, .15f, false);
            yield return new WeaponRule("DraugrSword", "Draugr", "Draugr", "sword", "SwordIron", .52f, .4f, false);

            // Fuling and FulingDeepNorth get four rules each; weaponChance repeats the chance in
            // their enemy entries, .48 and .36.
            foreach (var prefix in new[] { "Fuling", "FulingDeepNorth" })
            {
                float weaponChance = prefix == "Fuling" ? .48f : .36f;
                yield return new WeaponRule(prefix + "Club", prefix, "Goblin", "club", "Club", weaponChance, .2f, false);
                yield return new WeaponRule(prefix + "Sword", prefix, "Goblin", "sword", "SwordBlackmetal", weaponChance, .2f, false);
                yield return new WeaponRule(prefix + "Spear", prefix, "Goblin", "spear", "SpearWolfFang", weaponChance, .2f, false);
                yield return new WeaponRule(prefix + "Torch", prefix, "Goblin", "torch", "Torch", weaponChance, .2f, false);
            }

            // Two targets times four attack names give eight rules. FulingHildir's brute rules
            // come before its shaman rules, so a weapon name that matches both picks a brute rule.
            foreach (var target in new[] { "FulingBerserker", "FulingHildir" })
            {
                float weaponChance = target == "FulingBerserker" ? .4f : .36f;
                foreach (var attack in new[] { "GoblinBrute_Attack", "GoblinBrute_RageAttack", "GoblinBruteBros_Attack", "GoblinBruteBros_RageAttack" })
                    yield return new WeaponRule(target + attack, target, "Goblin", attack, "SledgeIron", weaponChance, .2f, true, null, "Brute sword");
            }

            foreach (var target in new[] { "FulingShaman", "FulingHildir" })
            {
                float weaponChance = target == "FulingShaman" ? .44f : .36f;
                // For FulingShaman and fireball this yields id FulingShamanShamanfireball, name
                // part GoblinShaman_attack_fireball and final argument fireballattack; poke maps
                // to Club and protect to heal.
                foreach (var ability in new[] { "poke", "fireball", "protect" })
                    yield return new WeaponRule(target + "Shaman" + ability, target, "Goblin", "GoblinShaman_attack_" + ability, "StaffFireball", weaponChance, .2f, true, "GoblinShaman_attack_poke", ability == "poke" ? "Club" : ability == "fireball" ? "fireballattack" : "heal");
            }

            yield return new WeaponRule("CharredSword", "Charred", "Charred", "sword", "THSwordSlayer", .36f, 1f, false);
            yield return new WeaponRule("DvergrSword", "Dvergr", "Dvergr", "sword", "SwordMistwalker", .4f, .8f, false);
            yield return new WeaponRule("DvergrAxe", "Dvergr", "Dvergr", "axe", "Battleaxe", .4f, 1f, false);
        }
    }
}

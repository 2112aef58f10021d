/*
 * Builds the editor's parameter list for the spawner ability and names the categories it is
 * grouped under. Each parameter key is "a:spawner/" plus a short name. Existing WeaponCategory
 * values are reused as spawner sections, which CategoryName renames and Categories orders. The
 * Read delegates return each entry's default; Num adds the numeric entries with their range and
 * step.
 */
using System.Collections.Generic;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class SpawnerAbilityCatalog
    {
        /// <summary>
        /// Renames five weapon categories for spawner sections; any other category keeps the unit
        /// ability catalog's name.
        /// </summary>
        internal static string CategoryName(WeaponCategory category)
        {
            switch (category)
            {
                case WeaponCategory.Combat: return "SUMMONS";
                case WeaponCategory.Firing: return "TIMING";
                case WeaponCategory.Projectiles: return "SPAWNING";
                case WeaponCategory.Handling: return "PLACEMENT";
                case WeaponCategory.Effects: return "EFFECTS";
                default: return UnitAbilityCatalog.CategoryName(category);
            }
        }

        /// <summary>
        /// Section order: SPAWNING, TIMING, PLACEMENT, SUMMONS, EFFECTS.
        /// </summary>
        internal static readonly WeaponCategory[] Categories =
        {
            WeaponCategory.Projectiles, WeaponCategory.Firing, WeaponCategory.Handling,
            WeaponCategory.Combat, WeaponCategory.Effects
        };

        internal static List<WeaponParameter> Build()
        {
            var result = new List<WeaponParameter>();
            // Text-valued entry flagged UnitChoice, so the editor offers unit selection instead of
            // a numeric range.
            result.Add(new WeaponParameter
            {
                Key = "a:spawner/unit", Label = "Spawn unit",
                Hint = "Choose an original or custom unit to summon on your team.",
                Category = WeaponCategory.Projectiles, Kind = WeaponValueKind.Text, UnitChoice = true,
                ReadText = () => ""
            });

            // Arguments after the category: default, minimum, maximum, step, integer. Here the
            // default is 1 unit and the range is 1–50 in whole steps.
            Num("count", "Units per wave", "Number of units created each time the ability activates.",
                WeaponCategory.Projectiles, 1f, 1f, 50f, 1f, true);
            // Zero is the default for both limits and means unlimited.
            Num("aliveLimit", "Living summon limit",
                "Pause spawning at this many living summons from this ability. Zero means unlimited.",
                WeaponCategory.Projectiles, 0f, 0f, 500f, 1f, true);
            Num("totalLimit", "Total summon limit",
                "Maximum successful summons over the battle. Zero means unlimited.", WeaponCategory.Projectiles, 0f,
                0f, 10000f, 1f, true);
            // Defaults to 5 s, adjustable from 0.25 to 60 s in 0.25 s steps.
            Num("interval", "Spawn interval",
                "Minimum seconds between wave starts. A staggered wave finishes before the next begins.",
                WeaponCategory.Firing, 5f, 0.25f, 60f, 0.25f);
            Num("unitInterval", "Multi-unit interval",
                "Seconds between units in the same wave. Zero spawns them together; 0.5 staggers them by half a second.",
                WeaponCategory.Firing, 0f, 0f, 60f, 0.1f);
            Num("firstDelay", "First spawn delay",
                "Seconds after the battle starts before the first wave. Zero spawns immediately.", WeaponCategory.Firing, 5f,
                0f, 3600f, 0.25f);
            // Choice index 0 is GROUND and 1 is HEAD; Min and Max bound the index, and the default
            // is ground.
            result.Add(new WeaponParameter
            {
                Key = "a:spawner/level", Label = "Spawn height",
                Hint = "Place summons on the ground or at the primary unit's head height.",
                Category = WeaponCategory.Handling, Kind = WeaponValueKind.Choice,
                Choices = new[] { "GROUND", "HEAD" }, Min = 0f, Max = 1f, Read = () => 0f
            });
            // Zero keeps the automatic body clearance that SpawnerAbilityBehaviour computes.
            Num("distance", "Spawn distance", "Meters in front of the summoner. Zero uses automatic body clearance.", WeaponCategory.Handling,
                0f, 0f, 100f, 0.25f);
            Num("spread", "Spawn spread", "Random placement radius in meters around the spawn point. Zero uses one point.",
                WeaponCategory.Handling, 0f, 0f, 50f, 0.25f);
            Num("facing", "Facing offset", "Turn summons relative to the summoner's facing, in degrees.",
                WeaponCategory.Handling, 0f, -180f, 180f, 5f);
            // The four Combat entries are multipliers with default 1 and Num's default step of
            // 0.1. Only speed may go to zero; the others stop at 0.01.
            Num("health", "Summon health", "Multiplier of the chosen unit's health. Its saved unit stays unchanged.",
                WeaponCategory.Combat, 1f, 0.01f, 100f);
            Num("damage", "Summon damage", "Multiplier of the chosen unit's damage.", WeaponCategory.Combat, 1f, 0.01f,
                100f);
            Num("speed", "Summon movement speed", "Multiplier of the chosen unit's movement speed. Zero stops movement.",
                WeaponCategory.Combat, 1f, 0f, 100f);
            Num("size", "Summon size", "Multiplier of the chosen unit's full body size.", WeaponCategory.Combat, 1f,
                0.01f, 100f);
            // Max is the last label index, so the range covers every entry in
            // SpawnerEffectOptions.Labels; index 0 is the default.
            result.Add(new WeaponParameter
            {
                Key = "a:spawner/effect", Label = "Spawn effect",
                Hint = "Click to choose a native visual for each summon. Off shows no spawn effect.",
                Category = WeaponCategory.Effects, Kind = WeaponValueKind.Choice,
                Choices = SpawnerEffectOptions.Labels, Min = 0f,
                Max = SpawnerEffectOptions.Labels.Length - 1, Read = () => 0f
            });
            Num("effectSize", "Effect size", "Visual size relative to the summoned unit. Does not change the unit's body size.",
                WeaponCategory.Effects, 1f, 0.1f, 10f);
            Num("effectDuration", "Effect duration",
                "Maximum display time in seconds. A one-shot burst may finish sooner.", WeaponCategory.Effects, 2f,
                0.1f, 30f);
            Num("effectSpeed", "Effect playback speed", "Animation speed multiplier. Higher values play the visual faster.",
                WeaponCategory.Effects, 1f, 0.1f, 5f);
            Num("effectHeight", "Effect height offset",
                "Move the visual up or down relative to the summon, in body-scaled meters.",
                WeaponCategory.Effects, 0f, -10f, 10f, 0.25f);
            return result;

            // Local function that adds to result. Each call's lambda captures its own default, so
            // every Read returns its own parameter's value. Step defaults to 0.1, and entries are
            // non-integer unless stated.
            void Num(string key, string label, string hint, WeaponCategory category, float original,
                float min, float max, float step = 0.1f, bool integer = false)
            {
                result.Add(new WeaponParameter
                {
                    Key = "a:spawner/" + key, Label = label, Hint = hint, Category = category,
                    Min = min, Max = max, Step = step, Integer = integer, Read = () => original
                });
            }
        }
    }
}

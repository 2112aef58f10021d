/*
 * Provides static helpers for choice lists, display names and unit values. Alongside them is a
 * serializable container for saved unit defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitDefaultsControls
    {
        /// <summary>
        /// Matches on exact runtime type rather than on reference or equality, so any instance of
        /// the same class counts and a subclass does not. Returns the first matching index, or -1
        /// when selected is null or no entry matches.
        /// </summary>
        internal static int IndexOf<T>(IList<T> choices, T selected)
        {
            if (selected == null)
            {
                return -1;
            }

            for (int i = 0; i < choices.Count; i++)
            {
                if (choices[i] != null && choices[i].GetType() == selected.GetType())
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Strips a trailing "Movement" or "Targeting", keeping a name that is exactly the suffix,
        /// then inserts a space before each capital that follows a lowercase letter or digit. For
        /// example, StayInPlaceMovement becomes "Stay In Place", and null becomes "None".
        /// </summary>
        internal static string TypeName(object component)
        {
            string name = component != null ? component.GetType().Name : "None";
            string[] suffixes = { "Movement", "Targeting" };
            foreach (string suffix in suffixes)
            {
                if (name.EndsWith(suffix, StringComparison.Ordinal) && name.Length > suffix.Length)
                {
                    name = name.Substring(0, name.Length - suffix.Length);
                }
            }

            return Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", " $1");
        }

        internal static float EffectivePitch(float pitch)
        {
            // A pitch that FormationMember.Finite rejects, or one that is zero or negative, falls
            // back to 1.
            return FormationMember.Finite(pitch) && pitch > 0f ? pitch : 1f;
        }

        /// <summary>
        /// TurnSpeed is read as a percentage, so 150 gives 1.5. A null blueprint or a non-finite
        /// speed gives 1.
        /// </summary>
        internal static float TurnSpeedMultiplier(UnitBlueprint blueprint)
        {
            return blueprint != null && FormationMember.Finite(blueprint.TurnSpeed)
                ? blueprint.TurnSpeed / 100f
                : 1f;
        }

        /// <summary>
        /// Returns the blueprint's own bundle if it is set. Otherwise it returns the first entry in
        /// voices whose vocal and death refs both match, with null treated as empty, and failing
        /// that it builds a new bundle. temporary is true only for the new bundle, which is not
        /// added to voices; source must be non-null.
        /// </summary>
        internal static VoiceBundle ResolveVoice(
            UnitBlueprint source,
            IEnumerable<VoiceBundle> voices,
            out bool temporary)
        {
            temporary = false;
            if (source.voiceBundle != null)
            {
                return source.voiceBundle;
            }

            string vocal = source.VocalRef ?? "";
            string death = source.DeathRef ?? "";
            VoiceBundle existing = voices.FirstOrDefault(voice => voice != null
                && (voice.VocalRef ?? "") == vocal
                && (voice.DeathRef ?? "") == death);
            if (existing != null)
            {
                return existing;
            }

            VoiceBundle result = ScriptableObject.CreateInstance<VoiceBundle>();
            result.VocalRef = vocal;
            result.DeathRef = death;
            // The new bundle copies the source's Entity and then gets its own ID. Its name is the
            // text after the last slash of the vocal ref, so "Voices/Knight" gives "Knight", or
            // "No voice" when that text is empty.
            result.Entity = source.Entity.ShallowCopy();
            result.Entity.GenerateNewID();
            int slash = vocal.LastIndexOf('/');
            string displayName = slash >= 0 ? vocal.Substring(slash + 1) : vocal;
            result.Entity.Name = string.IsNullOrEmpty(displayName) ? "No voice" : displayName;
            temporary = true;
            return result;
        }
    }

    /// <summary>
    /// Unity's JsonUtility serializes the public fields of a [Serializable] class such as this one.
    /// The arrays stay null until assigned, and version starts at 1 for each new instance.
    /// </summary>
    [Serializable]
    public sealed class SerializedUnitDefaults
    {
        public int sourceMod;
        public int sourceUnit;
        public string[] fields;
        public string[] values;
        public int[] riderMods;
        public int[] riderUnits;
        public int mountMod;
        public int mountUnit;
        public string[] movementJson;
        public string targetingJson;
        public string[] extraFields;
        public string[] extraJson;
        public int version = 1;
    }
}

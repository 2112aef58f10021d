/*
 * Holds one behaviour's tunable numbers as parallel field ids and values, keyed by a type string
 * and a targeting flag. Read looks up a single field, and Clone rebuilds the profile with only the
 * parameters the catalog lists for its type, each value normalized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    [Serializable]
    public sealed class BehaviourProfile
    {
        public string type;
        public bool targeting;
        public int[] fields = Array.Empty<int>();
        public float[] values = Array.Empty<float>();

        internal float Read(int field, float fallback)
        {
            // Scans from the end so the last entry for a field wins, and stops at the shorter
            // array so mismatched lengths never index out of range; non-finite values fall through
            // to the fallback.
            for (var index = Math.Min(fields?.Length ?? 0, values?.Length ?? 0) - 1; index >= 0; index--)
                if (fields[index] == field && FormationMember.Finite(values[index])) return BehaviourCatalog.Normalize(field, values[index]);
            return fallback;
        }
        internal BehaviourProfile Clone()
        {
            var copy = new BehaviourProfile { type = type, targeting = targeting };
            var parameters = BehaviourCatalog.Parameters(type, targeting);
            var copiedFields = new List<int>();
            var copiedValues = new List<float>();
            foreach (var parameter in parameters)
            {
                // LastIndexOf keeps the same last-wins rule as Read, while duplicate entries and
                // fields the catalog does not list are dropped.
                var index = Array.LastIndexOf(fields ?? Array.Empty<int>(), parameter.Id);
                if (index < 0 || values == null || index >= values.Length || !FormationMember.Finite(values[index]))
                    continue;
                copiedFields.Add(parameter.Id);
                copiedValues.Add(BehaviourCatalog.Normalize(parameter.Id, values[index]));
            }
            // For this type, field 7 is raised to at least field 6; for example, 6=10 and 7=4
            // become 6=10 and 7=10.
            if (type == "TGCore.Library.CircleTargetUnitEditor" && copiedFields.Contains(6) && copiedFields.Contains(7))
                copiedValues[copiedFields.IndexOf(7)] = Math.Max(copiedValues[copiedFields.IndexOf(6)], copiedValues[copiedFields.IndexOf(7)]);
            copy.fields = copiedFields.ToArray();
            copy.values = copiedValues.ToArray();
            return copy;
        }
    }
}

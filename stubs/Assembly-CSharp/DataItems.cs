// Stand-in for the game's equippable items, teams and voices (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team
    {
        Red,
        Blue,
    }

    public static class TeamUtlity
    {
        public static Team GetOtherTeam(Team team) => team == Team.Red ? Team.Blue : Team.Red;
    }

    // Marks the team that owns an object (e.g. a projectile or an effect).
    public class TeamHolder : MonoBehaviour
    {
        public Team team;
    }

    // The saved look of one equipped item: placement and a palette index (and team flag) per colour slot.
    [Serializable]
    public class PropItemData
    {
        public Vector3 m_positionOffset;
        public Vector3 m_scale = Vector3.one;
        public bool m_equip = true;
        public int[] m_colors = Array.Empty<int>();
        public bool[] m_isTeamColor = Array.Empty<bool>();
    }

    // Anything a unit can carry or wear: weapons, clothing and abilities.
    public class CharacterItem : MonoBehaviour
    {
        public enum TagType
        {
            Faction,
        }

        [Flags]
        public enum UnitBaseRestrictions
        {
            Mage = 2,
            Any = ~0,
        }

        [Serializable]
        public class Tag
        {
            public TagType tagType;
            public string value;

            public Tag()
            {
            }

            public Tag(TagType tagType, string value)
            {
                this.tagType = tagType;
                this.value = value;
            }
        }

        // One colour slot of the item: the renderers and material indices it paints, and its current choice.
        [Serializable]
        public class RendererMaterialWrapper
        {
            public Material m_material;
            public int m_paletteIndex = -1;
            public bool m_hasTeamColor;
            public List<Renderer> m_renderers = new List<Renderer>();
            public List<int> m_materialIndices = new List<int>();
            [NonSerialized] public Action<int, bool> m_updated;

            public RendererMaterialWrapper()
            {
            }

            public RendererMaterialWrapper(RendererMaterialWrapper other)
            {
                if (other == null) return;
                m_material = other.m_material;
                m_paletteIndex = other.m_paletteIndex;
                m_hasTeamColor = other.m_hasTeamColor;
                m_renderers = new List<Renderer>(other.m_renderers ?? new List<Renderer>());
                m_materialIndices = new List<int>(other.m_materialIndices ?? new List<int>());
            }

            public void SetMaterial(Material mat) => Apply(mat);

            public void SetMaterial(Material mat, int paletteIndex, bool teamColor)
            {
                m_paletteIndex = paletteIndex;
                m_hasTeamColor = teamColor;
                Apply(mat);
                m_updated?.Invoke(paletteIndex, teamColor);
            }

            void Apply(Material mat)
            {
                m_material = mat;
                for (int index = 0; index < m_renderers.Count; index++)
                {
                    Renderer renderer = m_renderers[index];
                    int slot = index < m_materialIndices.Count ? m_materialIndices[index] : 0;
                    if (renderer == null) continue;
                    Material[] materials = renderer.sharedMaterials;
                    if (materials == null || slot < 0 || slot >= materials.Length) continue;
                    materials[slot] = mat;
                    renderer.sharedMaterials = materials;
                }
            }

            public void OnDestroy()
            {
                m_updated = null;
            }
        }

        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity(WorkshopContentType.Prop);
        [SerializeField] bool m_showInEditor = true;
        [SerializeField] UnitBaseRestrictions m_unitBasesRestriction = UnitBaseRestrictions.Any;
        [SerializeField] RendererMaterialWrapper[] m_materials = Array.Empty<RendererMaterialWrapper>();
        [SerializeField] RendererMaterialWrapper[] m_defaultColors = Array.Empty<RendererMaterialWrapper>();
        // Submesh index -> colour slot, built on first use.
        Dictionary<int, RendererMaterialWrapper> materialIndexer;
        readonly Dictionary<int, Material> m_temporary = new Dictionary<int, Material>();

        public List<Tag> tags = new List<Tag>();
        public float[] SubmeshArea = Array.Empty<float>();
        public PropItemData PropData;
        public Team team;

        public DatabaseEntity Entity => m_entity;
        public string DisplayName => m_entity?.Name ?? name;
        public bool ShowInEditor => m_showInEditor;
        public RendererMaterialWrapper[] SharedMaterials => m_materials;
        public RendererMaterialWrapper[] DefaultColors => m_defaultColors;

        protected virtual void Awake()
        {
        }

        public bool GetTag(TagType tagType, ref Tag tag)
        {
            Tag found = tags?.FirstOrDefault(candidate => candidate != null && candidate.tagType == tagType);
            if (found == null) return false;
            tag = found;
            return true;
        }

        // Takes the saved look: each colour slot gets its palette choice (a negative index keeps the default).
        public void SetPropData(PropItemData propData, Team team)
        {
            PropData = propData;
            this.team = team;
            if (propData == null) return;
            RendererMaterialWrapper[] slots = m_materials ?? Array.Empty<RendererMaterialWrapper>();
            for (int index = 0; index < slots.Length; index++)
            {
                if (slots[index] == null) continue;
                int palette = propData.m_colors != null && index < propData.m_colors.Length ? propData.m_colors[index] : -1;
                bool teamColor = propData.m_isTeamColor != null && index < propData.m_isTeamColor.Length && propData.m_isTeamColor[index];
                if (palette >= 0) slots[index].SetMaterial(PaletteMaterial(palette, teamColor, team) ?? slots[index].m_material, palette, teamColor);
            }
        }

        public void SetMaterialViaIndexer(int submeshIndex, Material materialToSet, int colorIndex, bool hasTeamColor)
        {
            if (materialIndexer == null) BuildIndexer();
            if (materialIndexer.TryGetValue(submeshIndex, out RendererMaterialWrapper wrapper))
                wrapper.SetMaterial(materialToSet, colorIndex, hasTeamColor);
        }

        public void SetTemporaryMaterial(Material mat, int index)
        {
            if (m_materials == null || index < 0 || index >= m_materials.Length || m_materials[index] == null) return;
            if (!m_temporary.ContainsKey(index)) m_temporary[index] = m_materials[index].m_material;
            m_materials[index].SetMaterial(mat);
        }

        public void ResetTemporaryMaterial(int index)
        {
            if (!m_temporary.TryGetValue(index, out Material original)) return;
            m_temporary.Remove(index);
            if (m_materials != null && index >= 0 && index < m_materials.Length) m_materials[index]?.SetMaterial(original);
        }

        void BuildIndexer()
        {
            materialIndexer = new Dictionary<int, RendererMaterialWrapper>();
            RendererMaterialWrapper[] slots = m_materials ?? Array.Empty<RendererMaterialWrapper>();
            for (int index = 0; index < slots.Length; index++) materialIndexer[index] = slots[index];
        }

        static Material PaletteMaterial(int palette, bool teamColor, Team team)
        {
            var colors = DM.ContentDatabase.Instance().GetUnitEditorColorPalette();
            if (teamColor)
                return colors.TeamColors != null && palette < colors.TeamColors.Length
                    ? team == Team.Red ? colors.TeamColors[palette]?.m_materialRed : colors.TeamColors[palette]?.m_materialBlue
                    : null;
            return colors.Colors != null && palette < colors.Colors.Length ? colors.Colors[palette]?.m_material : null;
        }
    }

    public class WeaponItem : CharacterItem
    {
        public void Initialize(Team team)
        {
            this.team = team;
        }
    }

    // A unit voice: the sound paths for speech and death.
    public class VoiceBundle : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity(WorkshopContentType.VoiceBundle);
        public string VocalRef = "";
        public string DeathRef = "";
    }
}

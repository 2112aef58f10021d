// Stand-in for the game's unit editor state (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using UnityEngine;

namespace Landfall.TABS.UnitEditor
{
    // Holds the unit being edited: its body, equipment, stats, behaviour, rider, voice and cost, and the
    // preview built from them at the spawn point.
    public class UnitEditorManager : MonoBehaviour
    {
        public class StatsWrapper
        {
            // Ids 6 to 11 are the ones the stats page may add beyond the body stats (Jump, Turn, TeamControl, Equipment).
            public enum UnitStat
            {
                Health = 0,
                SizeMultiplier = 1,
                MassMultiplier = 2,
                MovementSpeedMultiplier = 3,
                AttackSpeedMultiplier = 4,
                DamageMultiplier = 5,
                Jump = 6,
                Turn = 9,
                TeamControl = 10,
                Equipment = 11,
            }

            public string name = "";
            public string description = "";
            public UnitStat unitStat;
            public StatMode statsMode;
            public float defaultValue = 1f;
            public float minValue;
            public float maxValue = 100f;
            private float currentValue = 1f;

            // Values are kept within the stat's limits.
            public float CurrentValue
            {
                get { return currentValue; }
                set { currentValue = Mathf.Clamp(value, minValue, Mathf.Max(minValue, maxValue)); }
            }

            public void Initialize()
            {
                CurrentValue = defaultValue;
            }
        }

        public enum StatMode { Base, Multiplier, TypeStat }

        // The blueprint stats, numbered as the UnitStat of the stat that edits them.
        public enum Stat
        {
            Health = 0,
            SizeMultiplier = 1,
            MassMultiplier = 2,
            MovementSpeedMultiplier = 3,
            AttackSpeedMultiplier = 4,
            DamageMultiplier = 5,
            ArmLimitMultiplier = 10,
            BalanceMultiplier = 11,
        }

        public enum WeaponMode { None, Right, Left, Both }

        public class EquipedWrapper
        {
            public CharacterItem prop;
            public CharacterItem spawnedProp;
            public PropItemData propData;
        }

        public class EquipedClothingWrapper : EquipedWrapper
        {
        }

        public class EquipedWeaponWrapper : EquipedWrapper
        {
            public bool isRightHanded;
            public ProjectileEntity projectile;
        }

        public class EquipedSpecialAbility : EquipedWrapper
        {
        }

        public class UnitBaseWrapper
        {
            public UnitBlueprint UnitBaseBlueprint;
            public string BaseDisplayName = "";
            public Sprite BaseIcon;
            public CharacterItem.UnitBaseRestrictions UnitBaseRestriction;
        }

        public class MovementTypeWrapper
        {
            public string DisplayName = "";
        }

        public class TargetingTypeWrapper
        {
            public string DisplayName = "";
        }

        public static bool isTestingUnit;

        public UnitEditorUIManager unitEditorUIManager;
        public UnitEditorPopup editorPopup;
        public Camera m_Camera;
        public UnitEditorCameraSpinner m_CameraSpinner;
        public Transform UnitSpawnPoint;
        public Team currentTeam;

        // The editor's lists, as the scene sets them up before Awake.
        public StatsWrapper[] Stats = DefaultStats();
        public UnitBaseWrapper[] UnitBases = Array.Empty<UnitBaseWrapper>();
        public MovementTypeWrapper[] MovementTypes =
        {
            new MovementTypeWrapper { DisplayName = "MELEE" },
            new MovementTypeWrapper { DisplayName = "RANGED" },
            new MovementTypeWrapper { DisplayName = "KEEP RUNNING" },
        };
        public List<IMovementComponent> MovementTypesComponents = new List<IMovementComponent>
        {
            new KeepPreferredDistance(),
            new KeepRangedDistance(),
            new NeverStopRunning(),
        };
        public TargetingTypeWrapper[] TargetingTypes =
        {
            new TargetingTypeWrapper { DisplayName = "ENEMY" },
            new TargetingTypeWrapper { DisplayName = "FRIENDLY LOWEST HEALTH" },
            new TargetingTypeWrapper { DisplayName = "NEAREST FRIEND" },
            new TargetingTypeWrapper { DisplayName = "FRIENDLY HIGHEST PRICE" },
        };
        public List<ITargetingComponent> TargetingTypesComponents = new List<ITargetingComponent>
        {
            new EnemyLeastWeightTargeting(),
            new FriendlyLeastHealthTargeting(),
            new FindNearestFriendTargeting(),
            new FriendlyHighestPriceTargeting(),
        };

        public EquipedWeaponWrapper RightHandedWeapon;
        public EquipedWeaponWrapper LeftHandedWeapon;
        public bool AutoCost = true;
        public ushort CustomCost { get; set; }
        public int maxAbilityCount = 3;
        public int maxClothingCount = 15;

        private UnitBlueprint loadedUnit;
        private UnitBlueprint isSubUnitTo;
        private DatabaseID currentID;
        private Texture2D currentIcon;
        private int currentUnitBase;
        private int currentMovementType;
        private int currentTargetingType;
        private bool m_hasRider;
        private DatabaseID m_currentRider;
        private VoiceBundle currentVoiceBundle;
        private float voicePitch = 1f;
        private bool holdingWithTwoHands;
        private ProjectileEntity projectileMainHand;
        private ProjectileEntity projectileOffhand;
        private List<EquipedClothingWrapper> equipedClothes = new List<EquipedClothingWrapper>();
        private List<EquipedSpecialAbility> equipedAbilities = new List<EquipedSpecialAbility>();
        private GameObject[] spawnedBase = Array.Empty<GameObject>();
        private Unit spawnedUnit;
        private GameObject[] testObjects = Array.Empty<GameObject>();
        private bool photoMode;
        private bool testing;
        private bool loading;

        public UnitEditorUIManager UIManager => unitEditorUIManager;

        internal IReadOnlyList<EquipedClothingWrapper> EquipedClothes => equipedClothes;

        internal IReadOnlyList<EquipedSpecialAbility> EquipedAbilities => equipedAbilities;

        internal int MovementTypeIndex => currentMovementType;

        internal int TargetingTypeIndex => currentTargetingType;

        // Both when each hand holds a weapon, otherwise the hand that holds one.
        public WeaponMode WeaponHandMode =>
            RightHandedWeapon?.prop != null && LeftHandedWeapon?.prop != null ? WeaponMode.Both
            : RightHandedWeapon?.prop != null ? WeaponMode.Right
            : LeftHandedWeapon?.prop != null ? WeaponMode.Left
            : WeaponMode.None;

        private UnitBlueprint Body =>
            currentUnitBase >= 0 && currentUnitBase < (UnitBases?.Length ?? 0) ? UnitBases[currentUnitBase]?.UnitBaseBlueprint : null;

        private static StatsWrapper[] DefaultStats()
        {
            StatsWrapper[] stats =
            {
                new StatsWrapper { name = "Health", description = "HOW MUCH DAMAGE THE UNIT CAN TAKE.", unitStat = StatsWrapper.UnitStat.Health, statsMode = StatMode.Base, defaultValue = 100f, minValue = 1f, maxValue = 100000f },
                new StatsWrapper { name = "Size", description = "HOW BIG THE UNIT IS.", unitStat = StatsWrapper.UnitStat.SizeMultiplier, statsMode = StatMode.Multiplier, defaultValue = 1f, minValue = 0.1f, maxValue = 10f },
                new StatsWrapper { name = "Mass", description = "HOW HEAVY THE UNIT IS.", unitStat = StatsWrapper.UnitStat.MassMultiplier, statsMode = StatMode.Multiplier, defaultValue = 1f, minValue = 0.1f, maxValue = 100f },
                new StatsWrapper { name = "Movement Speed", description = "HOW FAST THE UNIT MOVES.", unitStat = StatsWrapper.UnitStat.MovementSpeedMultiplier, statsMode = StatMode.Multiplier, defaultValue = 1f, minValue = 0f, maxValue = 100f },
                new StatsWrapper { name = "Attack Speed", description = "HOW FAST THE UNIT ATTACKS.", unitStat = StatsWrapper.UnitStat.AttackSpeedMultiplier, statsMode = StatMode.Multiplier, defaultValue = 1f, minValue = 0.1f, maxValue = 100f },
                new StatsWrapper { name = "Damage", description = "HOW MUCH DAMAGE THE UNIT DEALS.", unitStat = StatsWrapper.UnitStat.DamageMultiplier, statsMode = StatMode.Multiplier, defaultValue = 1f, minValue = 0f, maxValue = 100f },
            };
            foreach (StatsWrapper stat in stats) stat.Initialize();
            return stats;
        }

        protected virtual void Awake()
        {
            if (UnitSpawnPoint == null)
            {
                UnitSpawnPoint = new GameObject("UnitSpawnPoint").transform;
                UnitSpawnPoint.SetParent(transform, false);
            }
            if (UnitBases == null || UnitBases.Length == 0)
            {
                UnitBases = ContentDatabase.Instance().GetAllUnitBases()
                    .Where(asset => asset != null)
                    .Select(BodyWrapper)
                    .ToArray();
            }
            // The screen is the one in the scene that no other editor uses; without one, the editor builds its own.
            if (unitEditorUIManager == null) unitEditorUIManager = GetComponentInChildren<UnitEditorUIManager>(true);
            if (unitEditorUIManager == null)
                unitEditorUIManager = FindObjectsOfType<UnitEditorUIManager>().FirstOrDefault(ui => ui.unitEditorManager == null || ui.unitEditorManager == this);
            if (unitEditorUIManager == null)
            {
                var ui = new GameObject("UnitEditorUI");
                ui.SetActive(false);
                ui.transform.SetParent(transform, false);
                unitEditorUIManager = ui.AddComponent<UnitEditorUIManager>();
                unitEditorUIManager.unitEditorManager = this;
                ui.SetActive(true);
            }
            else if (unitEditorUIManager.unitEditorManager == null)
            {
                unitEditorUIManager.BindManager(this);
            }
            if (editorPopup == null) editorPopup = unitEditorUIManager.GetComponentInChildren<UnitEditorPopup>(true);
        }

        // A choice of body for a base asset: a blueprint of that body alone.
        private static UnitBaseWrapper BodyWrapper(GameObject asset)
        {
            UnitBlueprint body = ScriptableObject.CreateInstance<UnitBlueprint>();
            body.name = asset.name;
            body.UnitBase = asset;
            body.Entity.Name = asset.name;
            return new UnitBaseWrapper { UnitBaseBlueprint = body, BaseDisplayName = asset.name };
        }

        // During a test, Tab or Back ends it.
        protected virtual void Update()
        {
            if (testing && isTestingUnit && (Input.GetKeyDown(KeyCode.Tab) || Landfall.TABS_Input.PlayerActions.Instance.m_back.WasPressed))
                StopTestingUnit();
        }

        protected virtual void OnDestroy()
        {
            DestroyUnit();
            if (testing) isTestingUnit = false;
            DestroyTestObjects();
        }

        // ----- The blueprint -----

        // A new blueprint of the unit as edited: the body's settings with the editor's equipment, behaviour,
        // rider, voice, stats and cost. Name, description and icon live in the UI and are not part of it.
        public UnitBlueprint GetBlueprint()
        {
            UnitBlueprint blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            UnitBlueprint body = Body;
            if (body != null) blueprint.SetValues(body);
            blueprint.UnitBase = body?.UnitBase;
            blueprint.Entity.GUID = currentID;
            blueprint.RightWeapon = RightHandedWeapon?.prop?.gameObject;
            blueprint.RightWeaponData = RightHandedWeapon?.propData;
            blueprint.LeftWeapon = LeftHandedWeapon?.prop?.gameObject;
            blueprint.LeftWeaponData = LeftHandedWeapon?.propData;
            blueprint.rightProjectile = projectileMainHand;
            blueprint.leftProjectile = projectileOffhand;
            blueprint.holdinigWithTwoHands = holdingWithTwoHands;
            blueprint.m_props = equipedClothes.Select(item => item.prop?.gameObject).ToArray();
            blueprint.m_propData = equipedClothes.Select(item => item.propData).ToArray();
            blueprint.objectsToSpawnAsChildren = equipedAbilities.Select(item => item.prop?.gameObject).ToArray();
            IMovementComponent movement = Pick(MovementTypesComponents, currentMovementType);
            blueprint.MovementComponents = movement != null ? new List<IMovementComponent> { movement } : new List<IMovementComponent>();
            blueprint.TargetingComponent = Pick(TargetingTypesComponents, currentTargetingType);
            blueprint.voiceBundle = currentVoiceBundle;
            blueprint.VoicePitch = voicePitch;
            if (m_hasRider) blueprint.SetCustomRider(ContentDatabase.Instance().GetUnitBlueprint(m_currentRider));
            else blueprint.SetNoCustomRider();
            SetStats(blueprint);
            blueprint.useCustomCost = !AutoCost;
            blueprint.customCost = CustomCost;
            blueprint.forceCost = 0;
            return blueprint;
        }

        private static T Pick<T>(List<T> list, int index) where T : class =>
            list != null && index >= 0 && index < list.Count ? list[index] : null;

        // Writes the editor's stats into the blueprint's fields.
        public void SetStats(UnitBlueprint blueprint)
        {
            if (blueprint == null) return;
            foreach (StatsWrapper stat in Stats ?? Array.Empty<StatsWrapper>())
            {
                if (stat == null) continue;
                switch (stat.unitStat)
                {
                    case StatsWrapper.UnitStat.Health: blueprint.health = stat.CurrentValue; break;
                    case StatsWrapper.UnitStat.SizeMultiplier: blueprint.sizeMultiplier = stat.CurrentValue; break;
                    case StatsWrapper.UnitStat.MassMultiplier: blueprint.massMultiplier = stat.CurrentValue; break;
                    case StatsWrapper.UnitStat.MovementSpeedMultiplier: blueprint.movementSpeedMuiltiplier = stat.CurrentValue; break;
                    case StatsWrapper.UnitStat.AttackSpeedMultiplier: blueprint.attackSpeedMultiplier = stat.CurrentValue; break;
                    case StatsWrapper.UnitStat.DamageMultiplier: blueprint.damageMultiplier = stat.CurrentValue; break;
                }
            }
        }

        // The blueprint's value for one of the body stats; null for stats the blueprint has no field for.
        private static float? ReadStat(UnitBlueprint blueprint, StatsWrapper.UnitStat stat)
        {
            if (blueprint == null) return null;
            switch (stat)
            {
                case StatsWrapper.UnitStat.Health: return blueprint.health;
                case StatsWrapper.UnitStat.SizeMultiplier: return blueprint.sizeMultiplier;
                case StatsWrapper.UnitStat.MassMultiplier: return blueprint.massMultiplier;
                case StatsWrapper.UnitStat.MovementSpeedMultiplier: return blueprint.movementSpeedMuiltiplier;
                case StatsWrapper.UnitStat.AttackSpeedMultiplier: return blueprint.attackSpeedMultiplier;
                case StatsWrapper.UnitStat.DamageMultiplier: return blueprint.damageMultiplier;
                default: return null;
            }
        }

        public float GetStatValue(StatsWrapper.UnitStat stat)
        {
            StatsWrapper wrapper = Stats?.FirstOrDefault(item => item != null && item.unitStat == stat);
            return wrapper != null ? wrapper.CurrentValue : 0f;
        }

        public void SetStatValue(StatsWrapper.UnitStat stat, float value)
        {
            foreach (StatsWrapper wrapper in Stats ?? Array.Empty<StatsWrapper>())
                if (wrapper != null && wrapper.unitStat == stat) wrapper.CurrentValue = value;
        }

        public DatabaseID GetCurrentID() => currentID;

        // The cost of the unit as edited, from its blueprint.
        public uint GetAutoCost()
        {
            UnitBlueprint blueprint = GetBlueprint();
            try
            {
                return blueprint.GetAutoCost();
            }
            finally
            {
                Destroy(blueprint);
            }
        }

        public int GetMaxAbilityCount() => maxAbilityCount;

        public int GetMaxClothingCount() => maxClothingCount;

        // ----- Load, clear, save -----

        // Makes the blueprint the unit being edited and shows it.
        public void LoadUnit(UnitBlueprint blueprint)
        {
            if (blueprint == null) return;
            bool outer = !loading;
            loading = true;
            try
            {
                ClearUnit();
                loadedUnit = blueprint;
                currentID = blueprint.Entity?.GUID ?? default;
                int index = Array.FindIndex(UnitBases ?? Array.Empty<UnitBaseWrapper>(),
                    wrapper => wrapper?.UnitBaseBlueprint != null && wrapper.UnitBaseBlueprint.UnitBase == blueprint.UnitBase);
                SwitchUnitBase(Math.Max(0, index));
                foreach (StatsWrapper stat in Stats ?? Array.Empty<StatsWrapper>())
                {
                    float? value = stat == null ? null : ReadStat(blueprint, stat.unitStat);
                    if (value.HasValue) stat.CurrentValue = value.Value;
                }
                // The body's preview exists before the saved items are put on it.
                RespawnUnit();
                holdingWithTwoHands = blueprint.holdinigWithTwoHands;
                projectileMainHand = blueprint.rightProjectile;
                projectileOffhand = blueprint.leftProjectile;
                CharacterItem right = blueprint.RightWeapon != null ? blueprint.RightWeapon.GetComponent<CharacterItem>() : null;
                CharacterItem left = blueprint.LeftWeapon != null ? blueprint.LeftWeapon.GetComponent<CharacterItem>() : null;
                if (right != null) SpawnWeapon(right, true, blueprint.RightWeaponData);
                if (left != null) SpawnWeapon(left, false, blueprint.LeftWeaponData);
                GameObject[] props = blueprint.m_props ?? Array.Empty<GameObject>();
                for (int i = 0; i < props.Length; i++)
                {
                    CharacterItem prop = props[i] != null ? props[i].GetComponent<CharacterItem>() : null;
                    PropItemData data = blueprint.m_propData != null && i < blueprint.m_propData.Length ? blueprint.m_propData[i] : null;
                    if (prop != null) EquipNewProp(prop, data);
                }
                foreach (GameObject ability in blueprint.objectsToSpawnAsChildren ?? Array.Empty<GameObject>())
                {
                    CharacterItem item = ability != null ? ability.GetComponent<CharacterItem>() : null;
                    if (item != null) EquipNewAbility(item);
                }
                IMovementComponent movement = blueprint.MovementComponents?.FirstOrDefault();
                SelectMovementType(Math.Max(0, IndexOfType(MovementTypesComponents, movement)));
                SelectTargetingType(Math.Max(0, IndexOfType(TargetingTypesComponents, blueprint.TargetingComponent)));
                EquipedVoiceBundle(blueprint.voiceBundle);
                voicePitch = blueprint.VoicePitch;
                SetRider(blueprint.HasCustomRider ? blueprint.UnitRiders?.FirstOrDefault() ?? ContentDatabase.Instance().GetUnitBlueprint(blueprint.CustomRider) : null);
                AutoCost = !blueprint.useCustomCost;
                CustomCost = (ushort)Mathf.Clamp(blueprint.customCost, 0, ushort.MaxValue);
                LoadIcon(blueprint);
                UIManager?.SetUnitName(blueprint.Entity?.Name ?? blueprint.name);
                UIManager?.SetUnitDescription(blueprint.UnitDescription);
            }
            finally
            {
                if (outer) loading = false;
            }
            UIManager?.UpdateStatUI();
            UIManager?.UpdateItemCounts();
            // A unit loaded while another waits for it is a sub unit: the page shows Back instead of Exit.
            UIManager?.UnitPage?.Setup(isSubUnitTo != null);
            RespawnUnit();
        }

        private static int IndexOfType<T>(List<T> list, T component) where T : class
        {
            if (list == null || component == null) return -1;
            return list.FindIndex(item => item != null && item.GetType() == component.GetType());
        }

        // Shows the blueprint's own icon as the unit's icon.
        public void LoadIcon(UnitBlueprint blueprint)
        {
            Sprite sprite = blueprint?.Entity?.SpriteIcon;
            currentIcon = sprite != null ? sprite.texture : null;
            UIManager?.UpdateIcon(currentIcon);
        }

        public void SetNewIcon(Texture2D icon)
        {
            currentIcon = icon;
            UIManager?.UpdateIcon(icon);
        }

        // Opens the photo screen, where the unit's icon is taken.
        public void EnterPhotoMode()
        {
            if (UIManager == null || UIManager.photoUI == null) return;
            photoMode = true;
            UIManager.photoUI.Setup(this);
            UIManager.OpenUIComponent(UIManager.photoUI, false);
        }

        // Takes the icon: the preview camera's picture (its render target, or a blank picture without one).
        public void TakePhoto()
        {
            RenderTexture target = m_Camera != null ? m_Camera.targetTexture : null;
            var icon = new Texture2D(target != null ? target.width : 256, target != null ? target.height : 256);
            SetNewIcon(icon);
            ExitPhotoMode();
        }

        public void ExitPhotoMode()
        {
            if (!photoMode) return;
            photoMode = false;
            if (UIManager == null || UIManager.photoUI == null) return;
            if (UIManager.CurrentComponent == UIManager.photoUI) UIManager.GoBack();
            else if (UIManager.photoUI.IsOpen) UIManager.photoUI.Close();
        }

        // Back to a new, empty unit on the first body.
        public void ClearUnit()
        {
            DestroyUnit();
            loadedUnit = null;
            currentID = default;
            currentIcon = null;
            RightHandedWeapon = null;
            LeftHandedWeapon = null;
            projectileMainHand = null;
            projectileOffhand = null;
            holdingWithTwoHands = false;
            equipedClothes.Clear();
            equipedAbilities.Clear();
            currentUnitBase = 0;
            currentMovementType = 0;
            currentTargetingType = 0;
            m_hasRider = false;
            m_currentRider = default;
            currentVoiceBundle = Body?.voiceBundle;
            voicePitch = 1f;
            AutoCost = true;
            CustomCost = 0;
            foreach (StatsWrapper stat in Stats ?? Array.Empty<StatsWrapper>()) stat?.Initialize();
            if (loading) return;
            UIManager?.SetUnitName("");
            UIManager?.SetUnitDescription("");
            UIManager?.UpdateIcon(null);
            UIManager?.UpdateStatUI();
            UIManager?.UpdateItemCounts();
            RespawnUnit();
        }

        // Leaves the unit without saving it.
        public void DiscardUnit()
        {
            ClearUnit();
        }

        // Stores the unit as edited, with the name, description and icon from the UI, among the user's units.
        public void SaveUnit(bool overwrite = true)
        {
            UnitBlueprint blueprint = GetBlueprint();
            blueprint.Entity.Name = UIManager?.GetUnitName() ?? "";
            blueprint.name = blueprint.Entity.Name;
            blueprint.UnitDescription = UIManager?.GetUnitDescrption() ?? "";
            if (currentIcon != null) blueprint.SetIconTexture(currentIcon);
            if (!overwrite || blueprint.Entity.GUID.IsDefaultID()) blueprint.Entity.GenerateNewID();
            ContentDatabase.Instance().SaveUserUnitBlueprint(blueprint);
            currentID = blueprint.Entity.GUID;
            loadedUnit = blueprint;
        }

        // ----- Sub units -----

        // Edits the rider of the current unit as a unit of its own.
        public void LoadRiderSubUnit()
        {
            UnitBlueprint rider = m_hasRider ? ContentDatabase.Instance().GetUnitBlueprint(m_currentRider) : null;
            UnitBlueprint parent = GetBlueprint();
            parent.Entity.Name = UIManager?.GetUnitName() ?? "";
            parent.UnitDescription = UIManager?.GetUnitDescrption() ?? "";
            if (currentIcon != null) parent.SetIconTexture(currentIcon);
            UnitBlueprint sub = ScriptableObject.CreateInstance<UnitBlueprint>();
            if (rider != null)
            {
                sub.SetValues(rider);
                sub.Entity.Name = rider.Entity.Name;
            }
            else
            {
                sub.UnitBase = Body?.UnitBase;
            }
            isSubUnitTo = parent;
            LoadUnit(sub);
            loadedUnit = sub;
        }

        // Back to the unit whose rider was being edited; with saveSubUnit the edited rider becomes its rider.
        public void LoadMainUnit(bool saveSubUnit)
        {
            UnitBlueprint parent = isSubUnitTo;
            if (parent == null) return;
            UnitBlueprint sub = null;
            if (saveSubUnit)
            {
                sub = GetBlueprint();
                sub.Entity.Name = UIManager?.GetUnitName() ?? "";
                sub.UnitDescription = UIManager?.GetUnitDescrption() ?? "";
                if (sub.Entity.GUID.IsDefaultID()) sub.Entity.GenerateNewID();
                ContentDatabase.Instance().SaveUserUnitBlueprint(sub);
            }
            isSubUnitTo = null;
            LoadUnit(parent);
            if (sub != null) SetRider(sub);
        }

        // ----- Body, behaviour, rider, voice -----

        public void SwitchUnitBase(int unitBaseIndex)
        {
            if (unitBaseIndex < 0 || unitBaseIndex >= (UnitBases?.Length ?? 0)) return;
            currentUnitBase = unitBaseIndex;
            UnitBlueprint body = Body;
            foreach (StatsWrapper stat in Stats ?? Array.Empty<StatsWrapper>())
            {
                if (stat == null || stat.statsMode != StatMode.TypeStat) continue;
                float? value = ReadStat(body, stat.unitStat);
                stat.CurrentValue = value ?? stat.defaultValue;
            }
            if (!loading && currentVoiceBundle == null) currentVoiceBundle = body?.voiceBundle;
            if (loading) return;
            UIManager?.UpdateStatUI();
            RespawnUnit();
        }

        public void SelectMovementType(int index)
        {
            if (index < 0 || index >= (MovementTypesComponents?.Count ?? 0)) return;
            currentMovementType = index;
            if (MovementTypes != null && index < MovementTypes.Length)
                UIManager?.UnitPage?.UpdateMovementType(MovementTypes[index]);
        }

        public void SelectTargetingType(int index)
        {
            if (index < 0 || index >= (TargetingTypesComponents?.Count ?? 0)) return;
            currentTargetingType = index;
            if (TargetingTypes != null && index < TargetingTypes.Length)
                UIManager?.UnitPage?.UpdateTargetingType(TargetingTypes[index]);
        }

        public void SetRider(UnitBlueprint m_unit)
        {
            m_hasRider = m_unit != null;
            m_currentRider = m_unit?.Entity?.GUID ?? default;
            UIManager?.UpdateRider(m_unit);
        }

        public void EquipedVoiceBundle(VoiceBundle voiceBundle)
        {
            currentVoiceBundle = voiceBundle;
            UIManager?.UnitPage?.UpdateVoiceBundle(voiceBundle);
        }

        public VoiceBundle GetVoiceBundle() => currentVoiceBundle;

        public void SetVoicePitch(float pitch)
        {
            voicePitch = pitch;
        }

        // ----- Weapons -----

        public EquipedWeaponWrapper GetEquipedWeapon(bool isRightHand) => isRightHand ? RightHandedWeapon : LeftHandedWeapon;

        // The projectile the weapon of that hand fires.
        public ProjectileEntity GetProjectile(EquipedWeaponWrapper weapon)
        {
            if (weapon == null) return null;
            return (weapon.isRightHanded ? projectileMainHand : projectileOffhand) ?? weapon.projectile;
        }

        // Puts the weapon in the given hand, with its saved look, and shows it on the preview.
        public void SpawnWeapon(CharacterItem weapon, bool isRightHand, PropItemData propData)
        {
            EquipedWeaponWrapper old = GetEquipedWeapon(isRightHand);
            if (old?.spawnedProp != null) Destroy(old.spawnedProp.gameObject);
            if (weapon == null)
            {
                if (isRightHand) RightHandedWeapon = null;
                else LeftHandedWeapon = null;
                return;
            }
            var wrapper = new EquipedWeaponWrapper
            {
                prop = weapon,
                propData = propData,
                isRightHanded = isRightHand,
                projectile = isRightHand ? projectileMainHand : projectileOffhand,
            };
            if (isRightHand) RightHandedWeapon = wrapper;
            else LeftHandedWeapon = wrapper;
            SpawnWeaponObject(wrapper);
            UIManager?.UpdateWeaponSlots();
        }

        public void EquipWeapon(CharacterItem weapon, bool isRightHand)
        {
            SpawnWeapon(weapon, isRightHand, weapon?.PropData);
        }

        public void RemoveWeapon(bool isRightHand)
        {
            SpawnWeapon(null, isRightHand, null);
            UIManager?.UpdateWeaponSlots();
        }

        public void EquipProjectile(ProjectileEntity projectile, bool isRightHand)
        {
            if (isRightHand) projectileMainHand = projectile;
            else projectileOffhand = projectile;
            EquipedWeaponWrapper weapon = GetEquipedWeapon(isRightHand);
            if (weapon != null) weapon.projectile = projectile;
            RespawnUnit();
        }

        // The weapons change hands, with their projectiles.
        public void FlipWeapons()
        {
            EquipedWeaponWrapper right = RightHandedWeapon;
            RightHandedWeapon = LeftHandedWeapon;
            LeftHandedWeapon = right;
            if (RightHandedWeapon != null) RightHandedWeapon.isRightHanded = true;
            if (LeftHandedWeapon != null) LeftHandedWeapon.isRightHanded = false;
            ProjectileEntity projectile = projectileMainHand;
            projectileMainHand = projectileOffhand;
            projectileOffhand = projectile;
            UIManager?.UpdateWeaponSlots();
            RespawnUnit();
        }

        private void SpawnWeaponObject(EquipedWeaponWrapper wrapper)
        {
            if (wrapper?.prop == null || spawnedUnit == null || Body == null) return;
            var objects = new List<GameObject>();
            Body.SetWeapon(spawnedUnit, wrapper.prop.gameObject, objects,
                wrapper.isRightHanded ? HoldingHandler.HandType.Right : HoldingHandler.HandType.Left, true);
            GameObject spawned = objects.LastOrDefault();
            wrapper.spawnedProp = spawned != null ? spawned.GetComponent<CharacterItem>() : null;
            if (wrapper.spawnedProp != null && wrapper.propData != null) wrapper.spawnedProp.SetPropData(wrapper.propData, currentTeam);
        }

        // ----- Clothing and abilities -----

        // Equips a piece of clothing with its default look, unless the unit already wears the most it may.
        public void EquipNewProp(CharacterItem prop)
        {
            int limit = 15;
            if (limit >= 0 && equipedClothes.Count >= limit) return;
            EquipNewProp(prop, prop != null ? prop.PropData : null);
        }

        public void EquipNewProp(CharacterItem prop, PropItemData propData)
        {
            if (prop == null) return;
            var wrapper = new EquipedClothingWrapper { prop = prop, propData = propData };
            equipedClothes.Add(wrapper);
            SpawnProp(wrapper);
            UIManager?.UpdateItemCounts();
        }

        private void SpawnProp(EquipedClothingWrapper wrapper)
        {
            if (wrapper?.prop == null || spawnedUnit == null) return;
            UnitRig rig = spawnedUnit.GetComponentInChildren<UnitRig>();
            GameObject spawned = rig != null
                ? rig.SpawnProp(wrapper.prop.gameObject, Stitcher.TransformCatalog.RigType.Humanoid, null, true)
                : Instantiate(wrapper.prop.gameObject, spawnedUnit.transform);
            wrapper.spawnedProp = spawned != null ? spawned.GetComponent<CharacterItem>() : null;
            if (wrapper.spawnedProp != null && wrapper.propData != null) wrapper.spawnedProp.SetPropData(wrapper.propData, currentTeam);
        }

        public void EquipNewAbility(CharacterItem ability)
        {
            if (ability == null || equipedAbilities.Count >= GetMaxAbilityCount()) return;
            var wrapper = new EquipedSpecialAbility { prop = ability, propData = ability.PropData };
            equipedAbilities.Add(wrapper);
            SpawnAbility(wrapper);
            UIManager?.UpdateItemCounts();
        }

        public void RemoveAbility(EquipedSpecialAbility equipedSpecialAbility)
        {
            if (equipedSpecialAbility == null || !equipedAbilities.Remove(equipedSpecialAbility)) return;
            if (equipedSpecialAbility.spawnedProp != null) Destroy(equipedSpecialAbility.spawnedProp.gameObject);
            UIManager?.UpdateItemCounts();
        }

        // Places the ability's object on the preview unit.
        public void SpawnAbility(EquipedSpecialAbility ability)
        {
            if (ability?.prop == null || spawnedUnit == null) return;
            Transform parent = spawnedUnit.transform;
            GameObject spawned = Instantiate<GameObject>(ability.prop.gameObject, parent.position, parent.rotation, parent);
            ability.spawnedProp = spawned != null ? spawned.GetComponent<CharacterItem>() : null;
        }

        // ----- Preview -----

        // Builds the preview of the unit at the spawn point: the body, then the weapons, clothing and abilities.
        public void RespawnUnit()
        {
            DestroyUnit();
            UnitBlueprint body = Body;
            if (body == null) return;
            Transform point = UnitSpawnPoint != null ? UnitSpawnPoint : transform;
            spawnedBase = body.Spawn(point.position, point.rotation, currentTeam, out Unit unit, 1f, false, true) ?? Array.Empty<GameObject>();
            spawnedUnit = unit;
            if (RightHandedWeapon != null) SpawnWeaponObject(RightHandedWeapon);
            if (LeftHandedWeapon != null) SpawnWeaponObject(LeftHandedWeapon);
            RespawnProps();
        }

        // Puts the clothing and abilities on the preview again.
        public void RespawnProps()
        {
            foreach (EquipedClothingWrapper wrapper in equipedClothes)
            {
                if (wrapper.spawnedProp != null) Destroy(wrapper.spawnedProp.gameObject);
                SpawnProp(wrapper);
            }
            foreach (EquipedSpecialAbility ability in equipedAbilities)
            {
                if (ability.spawnedProp != null) Destroy(ability.spawnedProp.gameObject);
                SpawnAbility(ability);
            }
        }

        // Removes the preview.
        public void DestroyUnit()
        {
            foreach (GameObject item in spawnedBase ?? Array.Empty<GameObject>())
                if (item != null) Destroy(item);
            spawnedBase = Array.Empty<GameObject>();
            spawnedUnit = null;
            foreach (EquipedWrapper wrapper in AllEquiped()) wrapper.spawnedProp = null;
        }

        private IEnumerable<EquipedWrapper> AllEquiped()
        {
            if (RightHandedWeapon != null) yield return RightHandedWeapon;
            if (LeftHandedWeapon != null) yield return LeftHandedWeapon;
            foreach (EquipedClothingWrapper item in equipedClothes) yield return item;
            foreach (EquipedSpecialAbility item in equipedAbilities) yield return item;
        }

        // ----- Testing -----

        // Takes the unit as edited into a test: the preview gives way to a unit spawned from its blueprint.
        public void TestUnit()
        {
            if (isTestingUnit) return;
            isTestingUnit = true;
            testing = true;
            DestroyUnit();
            UnitBlueprint blueprint = GetBlueprint();
            Transform point = UnitSpawnPoint != null ? UnitSpawnPoint : transform;
            testObjects = blueprint.Spawn(point.position, point.rotation, currentTeam, out Unit _, 1f, false, true) ?? Array.Empty<GameObject>();
            if (UIManager != null) UIManager.gameObject.SetActive(false);
        }

        // Ends the test: the screen comes back on the unit page, over a new preview.
        public void StopTestingUnit()
        {
            if (!isTestingUnit) return;
            isTestingUnit = false;
            testing = false;
            DestroyTestObjects();
            if (UIManager != null)
            {
                UIManager.gameObject.SetActive(true);
                UIManager.OpenUIComponent(UIManager.UnitPage, false);
            }
            RespawnUnit();
        }

        private void DestroyTestObjects()
        {
            foreach (GameObject item in testObjects ?? Array.Empty<GameObject>())
                if (item != null) Destroy(item);
            testObjects = Array.Empty<GameObject>();
        }
    }
}

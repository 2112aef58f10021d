// Stand-in for the game's unit blueprint and its serialized form (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DM;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS
{
    public class UnitBlueprint : ScriptableObject
    {
        // Turning settings shared between blueprints; when present they win over turnSpeed/turnSpeedCurve.
        [Serializable]
        public class TurningData
        {
            public float turnSpeed = 100f;
            public AnimationCurve turnSpeedCurve;
        }

        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity(WorkshopContentType.Unit);

        public GameObject UnitBase;
        public GameObject RightWeapon;
        public GameObject LeftWeapon;
        [SerializeField] DatabaseID m_rightWeaponDatabaseId;
        [SerializeField] DatabaseID m_leftWeaponDatabaseId;
        public PropItemData RightWeaponData;
        public PropItemData LeftWeaponData;
        public ProjectileEntity rightProjectile;
        public ProjectileEntity leftProjectile;
        public GameObject fistRef;
        public bool holdinigWithTwoHands;
        public GameObject[] m_props = Array.Empty<GameObject>();
        public PropItemData[] m_propData = Array.Empty<PropItemData>();
        public GameObject[] objectsToSpawnAsChildren = Array.Empty<GameObject>();
        [SerializeField] GameObject m_placementMesh;

        [SerializeField] UnitBlueprint[] Riders = Array.Empty<UnitBlueprint>();
        [SerializeField] bool m_hasCustomRider;
        [SerializeField] DatabaseID m_customRider;
        public UnitBlueprint Mount;

        public List<IMovementComponent> MovementComponents = new List<IMovementComponent>();
        public ITargetingComponent TargetingComponent;

        public float health = 100f;
        public float sizeMultiplier = 1f;
        public float massMultiplier = 1f;
        public float movementSpeedMuiltiplier = 1f;
        [SerializeField] float _attackSpeedMultiplier = 1f;
        [SerializeField] float _damageMultiplaier = 1f;
        public float rangeMultiplier = 1f;
        public float balanceMultiplier = 1f;
        public float ArmLimitMultiplier = 1f;
        public float targetingPriorityMultiplier;
        public float animationMultiplier = 1f;
        public float stepMultiplier = 1f;
        public float weaponSeparation = 1f;
        public bool scaleWeapons = true;
        public bool removeCloseRangeMiss;
        public bool forceNoRandomSize;

        public float turnSpeed = 100f;
        public AnimationCurve turnSpeedCurve;
        public TurningData turningData;

        public VoiceBundle voiceBundle;
        [SerializeField] float voicePitch = 1f;
        [SerializeField] string vocalRef = "";
        [SerializeField] string deathRef = "";
        [SerializeField] string footRef = "";
        [SerializeField] string unitDescription = "";

        public bool useCustomCost;
        public int customCost;
        public uint forceCost;
        [SerializeField] uint cost;
        [SerializeField] bool calculatedCost;

        public DatabaseEntity Entity => m_entity;
        public string Name => m_entity?.Name ?? name;
        public UnitBlueprint[] UnitRiders => Riders;
        public bool HasCustomRider => m_hasCustomRider;
        public DatabaseID CustomRider => m_customRider;

        public bool IsCustomUnit { get; private set; }
        public string FilePath { get; private set; }
        public int ModID { get; private set; }
        public bool HasMissingComponents { get; set; }
        public bool LocalClientOwnedCustomContent { get; set; }

        public float attackSpeedMultiplier
        {
            get => _attackSpeedMultiplier;
            set => _attackSpeedMultiplier = value;
        }

        public float damageMultiplier
        {
            get => _damageMultiplaier;
            set => _damageMultiplaier = value;
        }

        public float VoicePitch
        {
            get => voicePitch;
            set => voicePitch = value;
        }

        public string VocalRef => voiceBundle != null && !string.IsNullOrEmpty(voiceBundle.VocalRef) ? voiceBundle.VocalRef : vocalRef;
        public string DeathRef => voiceBundle != null && !string.IsNullOrEmpty(voiceBundle.DeathRef) ? voiceBundle.DeathRef : deathRef;

        public string UnitDescription
        {
            get => unitDescription;
            set => unitDescription = value;
        }

        public float TurnSpeed => turningData != null ? turningData.turnSpeed : turnSpeed;
        public AnimationCurve TurnSpeedCurve => turningData != null ? turningData.turnSpeedCurve : turnSpeedCurve;

        public void SetCustomUnit(int modID, string filePath)
        {
            IsCustomUnit = true;
            ModID = modID;
            FilePath = filePath;
        }

        public void SetCustomRider(UnitBlueprint rider)
        {
            m_hasCustomRider = rider != null;
            m_customRider = rider?.Entity?.GUID ?? default;
            Riders = rider != null ? new[] { rider } : Array.Empty<UnitBlueprint>();
            calculatedCost = false;
        }

        public void SetNoCustomRider()
        {
            m_hasCustomRider = false;
            m_customRider = default;
            calculatedCost = false;
        }

        public void SetIconTexture(Texture2D texture)
        {
            if (m_entity == null) return;
            m_entity.SetSpriteIcon(texture == null ? null : Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f)));
        }

        // ----- Cost -----

        public uint GetUnitCost(bool includeRiders = true)
        {
            if (useCustomCost) return (uint)Math.Max(0, customCost);
            if (forceCost != 0u) return forceCost;
            return GetAutoCost(includeRiders);
        }

        // Health plus every rider's cost, cached until calculatedCost is cleared.
        public uint GetAutoCost(bool includeRiders = true)
        {
            if (calculatedCost && includeRiders) return cost;
            uint total = (uint)Math.Max(0, Mathf.RoundToInt(health));
            if (includeRiders)
            {
                foreach (UnitBlueprint rider in Riders ?? Array.Empty<UnitBlueprint>())
                    if (rider != null && rider != this) total += rider.GetUnitCost(false);
                cost = total;
                calculatedCost = true;
            }
            return total;
        }

        // ----- Copy -----

        static readonly string[] s_identityFields = { "m_entity", "<IsCustomUnit>k__BackingField", "<FilePath>k__BackingField", "<ModID>k__BackingField" };

        // Copies every stat, item and behaviour of the given blueprint; this blueprint keeps its own identity and file.
        public void SetValues(UnitBlueprint blueprint)
        {
            if (blueprint == null) return;
            foreach (FieldInfo field in typeof(UnitBlueprint).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (Array.IndexOf(s_identityFields, field.Name) >= 0) continue;
                object value = field.GetValue(blueprint);
                if (value is Array array) value = array.Clone();
                else if (value is List<IMovementComponent> list) value = new List<IMovementComponent>(list);
                field.SetValue(this, value);
            }
            calculatedCost = false;
        }

        // ----- Spawn -----

        // Builds the unit at the given place: its body, team colours, weapons, props, abilities and, when asked, its riders.
        // The first element is the unit's own object, followed by every rider's objects.
        public GameObject[] Spawn(Vector3 posistion, Quaternion rotation, Team team, out Unit unitToSpawn, float unitScale = 1f, bool isCampaignUnit = false, bool spawnRiders = true)
        {
            GameObject root = UnitBase != null ? Instantiate(UnitBase, posistion, rotation) : new GameObject(Name ?? "Unit");
            root.name = Name ?? root.name;
            root.transform.position = posistion;
            root.transform.rotation = rotation;
            root.transform.localScale = root.transform.localScale * (sizeMultiplier * unitScale);
            unitToSpawn = root.GetComponent<Unit>() ?? root.AddComponent<Unit>();
            unitToSpawn.unitBlueprint = this;
            unitToSpawn.Team = team;
            SetTeamColors(root, team);
            var objects = new List<GameObject>();
            SetWeapon(unitToSpawn, RightWeapon, objects, HoldingHandler.HandType.Right, false);
            SetWeapon(unitToSpawn, LeftWeapon, objects, HoldingHandler.HandType.Left, false);
            SpawnProps(unitToSpawn, team);
            TrySpawnAdditionalObjects(unitToSpawn, posistion, rotation);
            var spawned = new List<GameObject> { root };
            if (spawnRiders)
            {
                foreach (UnitBlueprint rider in Riders ?? Array.Empty<UnitBlueprint>())
                {
                    if (rider == null || rider == this) continue;
                    spawned.AddRange(rider.Spawn(posistion, rotation, team, out Unit riderUnit, unitScale, isCampaignUnit, false));
                    riderUnit.IsRider = true;
                }
            }
            unitToSpawn.spawnedObjects = spawned.ToArray();
            return spawned.ToArray();
        }

        public void SetTeamColors(GameObject g, Team team)
        {
            if (g == null) return;
            foreach (TeamColor color in g.GetComponentsInChildren<TeamColor>(true)) color.SetTeamColor(team);
        }

        // Places the weapon prefab in the unit's hand; returns its Weapon, or null when none was given or it has none.
        public Weapon SetWeapon(Unit unit, GameObject weaponObject, List<GameObject> objects, HoldingHandler.HandType handType, bool isUnitEditor)
        {
            if (unit == null || weaponObject == null) return null;
            GameObject spawned = Instantiate(weaponObject, unit.transform.position, unit.transform.rotation, unit.transform);
            objects?.Add(spawned);
            PropItemData data = handType == HoldingHandler.HandType.Right ? RightWeaponData : LeftWeaponData;
            // The weapon in the hand is set up for the unit's team before it takes its saved look.
            spawned.GetComponent<WeaponItem>()?.Initialize(unit.Team);
            CharacterItem item = spawned.GetComponent<CharacterItem>();
            if (item != null && data != null) item.SetPropData(data, unit.Team);
            Weapon weapon = spawned.GetComponent<Weapon>();
            WeaponHandler handler = unit.WeaponHandler != null ? unit.WeaponHandler : unit.GetComponentInChildren<WeaponHandler>();
            if (handler != null)
            {
                if (handType == HoldingHandler.HandType.Right) handler.rightWeapon = weapon;
                else handler.leftWeapon = weapon;
            }
            return weapon;
        }

        void SpawnProps(Unit unit, Team team)
        {
            GameObject[] props = m_props ?? Array.Empty<GameObject>();
            for (int index = 0; index < props.Length; index++)
            {
                if (props[index] == null) continue;
                GameObject spawned = Instantiate(props[index], unit.transform.position, unit.transform.rotation, unit.transform);
                PropItemData data = m_propData != null && index < m_propData.Length ? m_propData[index] : null;
                CharacterItem item = spawned.GetComponent<CharacterItem>();
                if (item != null && data != null) item.SetPropData(data, team);
            }
        }

        // Each non-null entry of objectsToSpawnAsChildren becomes one child of the unit, in order.
        public void TrySpawnAdditionalObjects(Unit unitToSpawn, Vector3 posistion, Quaternion rotation)
        {
            if (unitToSpawn == null) return;
            foreach (GameObject prefab in objectsToSpawnAsChildren ?? Array.Empty<GameObject>())
            {
                if (prefab == null) continue;
                Instantiate<GameObject>(prefab, posistion, rotation, unitToSpawn.transform);
            }
        }

        // ----- Serialization -----

        public SerializedUnitBlueprint SerializedUnit(DatabaseID id = default)
        {
            var data = new SerializedUnitBlueprint
            {
                m_id = id.IsDefaultID() ? m_entity?.GUID ?? default : id,
                m_name = m_entity?.Name ?? name,
                m_icon = m_entity?.GetSpriteIconPath() ?? "",
                m_description = unitDescription,
                m_unitBase = IdOf(UnitBase),
                m_rightWeapon = RightWeapon != null ? IdOf(RightWeapon) : m_rightWeaponDatabaseId,
                m_leftWeapon = LeftWeapon != null ? IdOf(LeftWeapon) : m_leftWeaponDatabaseId,
                m_rightWeaponData = RightWeaponData,
                m_leftWeaponData = LeftWeaponData,
                m_rightProjectile = IdOf(rightProjectile != null ? rightProjectile.gameObject : null),
                m_leftProjectile = IdOf(leftProjectile != null ? leftProjectile.gameObject : null),
                m_holdingWithTwoHands = holdinigWithTwoHands,
                m_props = (m_props ?? Array.Empty<GameObject>()).Select(IdOf).ToArray(),
                m_propData = (m_propData ?? Array.Empty<PropItemData>()).ToArray(),
                m_combatMoves = (objectsToSpawnAsChildren ?? Array.Empty<GameObject>()).Select(IdOf).ToArray(),
                m_movementTypes = (MovementComponents ?? new List<IMovementComponent>()).Where(c => c != null).Select(c => c.GetType().AssemblyQualifiedName).ToArray(),
                m_targetingType = TargetingComponent?.GetType().AssemblyQualifiedName ?? "",
                m_hasRider = m_hasCustomRider,
                m_rider = m_customRider,
                m_riders = (Riders ?? Array.Empty<UnitBlueprint>()).Select(r => r?.Entity?.GUID ?? default).ToArray(),
                m_mount = Mount?.Entity?.GUID ?? default,
                m_voiceBundle = voiceBundle?.Entity?.GUID ?? default,
                m_voicePitch = voicePitch,
                health = health,
                sizeMultiplier = sizeMultiplier,
                massMultiplier = massMultiplier,
                movementSpeedMultiplier = movementSpeedMuiltiplier,
                attackSpeedMultiplier = _attackSpeedMultiplier,
                damageMultiplier = _damageMultiplaier,
                rangeMultiplier = rangeMultiplier,
                balanceMultiplier = balanceMultiplier,
                armLimitMultiplier = ArmLimitMultiplier,
                targetingPriorityMultiplier = targetingPriorityMultiplier,
                animationMultiplier = animationMultiplier,
                stepMultiplier = stepMultiplier,
                turnSpeed = TurnSpeed,
                useCustomCost = useCustomCost,
                customCost = customCost,
                forceCost = forceCost,
                forceNoRandomSize = forceNoRandomSize,
            };
            return data;
        }

        public static UnitBlueprint DeserializedUnit(SerializedUnitBlueprint data, AssetLoader assetLoader, LandfallContentDatabase landfallContentDatabase)
        {
            if (data == null) return null;
            var unit = CreateInstance<UnitBlueprint>();
            unit.name = data.m_name ?? "";
            unit.m_entity = new DatabaseEntity(WorkshopContentType.Unit) { GUID = data.m_id, Name = data.m_name };
            if (!string.IsNullOrEmpty(data.m_icon)) unit.m_entity.SetSpriteIconPath(data.m_icon);
            unit.unitDescription = data.m_description ?? "";
            unit.UnitBase = Find(data.m_unitBase, assetLoader, landfallContentDatabase);
            unit.m_rightWeaponDatabaseId = data.m_rightWeapon;
            unit.m_leftWeaponDatabaseId = data.m_leftWeapon;
            unit.RightWeapon = Find(data.m_rightWeapon, assetLoader, landfallContentDatabase);
            unit.LeftWeapon = Find(data.m_leftWeapon, assetLoader, landfallContentDatabase);
            unit.RightWeaponData = data.m_rightWeaponData;
            unit.LeftWeaponData = data.m_leftWeaponData;
            unit.rightProjectile = Find(data.m_rightProjectile, assetLoader, landfallContentDatabase)?.GetComponent<ProjectileEntity>();
            unit.leftProjectile = Find(data.m_leftProjectile, assetLoader, landfallContentDatabase)?.GetComponent<ProjectileEntity>();
            unit.holdinigWithTwoHands = data.m_holdingWithTwoHands;
            unit.m_props = (data.m_props ?? Array.Empty<DatabaseID>()).Select(id => Find(id, assetLoader, landfallContentDatabase)).ToArray();
            unit.m_propData = (data.m_propData ?? Array.Empty<PropItemData>()).ToArray();
            unit.objectsToSpawnAsChildren = (data.m_combatMoves ?? Array.Empty<DatabaseID>()).Select(id => Find(id, assetLoader, landfallContentDatabase)).ToArray();
            unit.MovementComponents = (data.m_movementTypes ?? Array.Empty<string>()).Select(Create<IMovementComponent>).Where(c => c != null).ToList();
            unit.TargetingComponent = Create<ITargetingComponent>(data.m_targetingType);
            unit.m_hasCustomRider = data.m_hasRider;
            unit.m_customRider = data.m_rider;
            unit.Riders = (data.m_riders ?? Array.Empty<DatabaseID>()).Select(id => FindUnit(id, landfallContentDatabase)).Where(r => r != null).ToArray();
            if (data.m_hasRider && unit.Riders.Length == 0 && FindUnit(data.m_rider, landfallContentDatabase) is UnitBlueprint rider) unit.Riders = new[] { rider };
            unit.Mount = FindUnit(data.m_mount, landfallContentDatabase);
            unit.voiceBundle = data.m_voiceBundle.IsDefaultID() ? null : landfallContentDatabase?.GetVoiceBundle(data.m_voiceBundle);
            unit.voicePitch = data.m_voicePitch;
            unit.health = data.health;
            unit.sizeMultiplier = data.sizeMultiplier;
            unit.massMultiplier = data.massMultiplier;
            unit.movementSpeedMuiltiplier = data.movementSpeedMultiplier;
            unit._attackSpeedMultiplier = data.attackSpeedMultiplier;
            unit._damageMultiplaier = data.damageMultiplier;
            unit.rangeMultiplier = data.rangeMultiplier;
            unit.balanceMultiplier = data.balanceMultiplier;
            unit.ArmLimitMultiplier = data.armLimitMultiplier;
            unit.targetingPriorityMultiplier = data.targetingPriorityMultiplier;
            unit.animationMultiplier = data.animationMultiplier;
            unit.stepMultiplier = data.stepMultiplier;
            unit.turnSpeed = data.turnSpeed;
            unit.useCustomCost = data.useCustomCost;
            unit.customCost = data.customCost;
            unit.forceCost = data.forceCost;
            unit.forceNoRandomSize = data.forceNoRandomSize;
            return unit;
        }

        static DatabaseID IdOf(GameObject asset)
        {
            if (asset == null) return default;
            return asset.GetComponent<CharacterItem>()?.Entity?.GUID
                ?? asset.GetComponent<ProjectileEntity>()?.Entity?.GUID
                ?? asset.GetComponent<Unit>()?.Entity?.GUID
                ?? default;
        }

        static GameObject Find(DatabaseID id, AssetLoader assetLoader, LandfallContentDatabase database)
        {
            if (id.IsDefaultID()) return null;
            return database?.GetAsset(id) ?? assetLoader?.LoadAsset(id) as GameObject;
        }

        // Built-in units first, then the user's own.
        static UnitBlueprint FindUnit(DatabaseID id, LandfallContentDatabase database)
        {
            if (id.IsDefaultID()) return null;
            return database?.GetUnitBlueprint(id) ?? ContentDatabase.Instance().UserContentDatabase.GetUnitBlueprint(id);
        }

        static T Create<T>(string typeName) where T : class
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            Type type = Type.GetType(typeName, false);
            return type != null && typeof(T).IsAssignableFrom(type) ? Activator.CreateInstance(type) as T : null;
        }
    }

    // The saved form of a unit: ids in place of assets, and plain numbers (JsonUtility's rules apply).
    [Serializable]
    public class SerializedUnitBlueprint
    {
        public DatabaseID m_id;
        public string m_name = "";
        public string m_icon = "";
        public string m_description = "";
        public DatabaseID m_unitBase;
        public DatabaseID m_rightWeapon;
        public DatabaseID m_leftWeapon;
        public PropItemData m_rightWeaponData;
        public PropItemData m_leftWeaponData;
        public DatabaseID m_rightProjectile;
        public DatabaseID m_leftProjectile;
        public bool m_holdingWithTwoHands;
        public DatabaseID[] m_props = Array.Empty<DatabaseID>();
        public PropItemData[] m_propData = Array.Empty<PropItemData>();
        public DatabaseID[] m_combatMoves = Array.Empty<DatabaseID>();
        public string[] m_movementTypes = Array.Empty<string>();
        public string m_targetingType = "";
        public bool m_hasRider;
        public DatabaseID m_rider;
        public DatabaseID[] m_riders = Array.Empty<DatabaseID>();
        public DatabaseID m_mount;
        public DatabaseID m_voiceBundle;
        public float m_voicePitch = 1f;
        public float health = 100f;
        public float sizeMultiplier = 1f;
        public float massMultiplier = 1f;
        public float movementSpeedMultiplier = 1f;
        public float attackSpeedMultiplier = 1f;
        public float damageMultiplier = 1f;
        public float rangeMultiplier = 1f;
        public float balanceMultiplier = 1f;
        public float armLimitMultiplier = 1f;
        public float targetingPriorityMultiplier;
        public float animationMultiplier = 1f;
        public float stepMultiplier = 1f;
        public float turnSpeed = 100f;
        public bool useCustomCost;
        public int customCost;
        public uint forceCost;
        public bool forceNoRandomSize;
    }
}

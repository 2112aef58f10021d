// Stand-in for the game's unit part and small unit-effect components (Assembly-CSharp), written from the mod's
// calls; not the game's code.
using System.Collections.Generic;
using Stitcher;
using UnityEngine;

namespace Landfall.TABS
{
    public class MountPos : MonoBehaviour
    {
        public enum MountType
        {
            Sit,
            Hold,
            Sit_Hold
        }

        public MountType mountType;
    }

    public class RigidbodyHolder : MonoBehaviour
    {
        public Rigidbody[] AllRigs = new Rigidbody[0];
        public bool randomizeRigidbodySizes = true;

        private void Awake()
        {
            AllRigs = GetComponentsInChildren<Rigidbody>();
        }
    }

    public class TeamColor : MonoBehaviour
    {
        public int materialID;
        public Material redMaterial;
        public Material blueMaterial;
        private Team m_currentTeam;

        /// <summary>Keeps the team and writes its colours with the GAMEPLAY_FLIP_COLORS setting's value.</summary>
        public void SetTeamColor(Team team)
        {
            m_currentTeam = team;
            UpdateTeamColors(ServiceLocator.GetService<GlobalSettingsHandler>()?.GetSettingsInstance("GAMEPLAY_FLIP_COLORS")?.currentValue ?? 0);
        }

        /// <summary>
        /// Puts the team's material into this renderer's materialID slot: blue for the blue team, red for the
        /// red one, swapped when value (the flip-colours setting) is 1.
        /// </summary>
        public void UpdateTeamColors(int value)
        {
            Renderer renderer = GetComponent<Renderer>();
            if (renderer == null)
            {
                return;
            }
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materialID < 0 || materialID >= materials.Length)
            {
                return;
            }
            materials[materialID] = (m_currentTeam == Team.Blue) != (value == 1) ? blueMaterial : redMaterial;
            renderer.sharedMaterials = materials;
        }
    }

    public class UnitRig : MonoBehaviour
    {
        /// <summary>
        /// Spawns a clothing prop on this rig: under the catalog's bone of the prop's name when the
        /// rig has it, otherwise under the rig itself.
        /// </summary>
        public GameObject SpawnProp(GameObject prop, TransformCatalog.RigType rigType, TransformCatalog catalog, bool isUnitEditor)
        {
            if (prop == null)
            {
                return null;
            }
            Transform parent = transform;
            if (TransformCatalog.GetBoneNames(rigType).Contains(prop.name))
            {
                parent = transform.Find(prop.name) ?? transform;
            }
            GameObject spawned = Instantiate(prop, parent);
            return spawned;
        }
    }

    public class PhysicsFollowBodyPart : MonoBehaviour
    {
        public Transform target;

        private void FixedUpdate()
        {
            if (target != null)
            {
                transform.position = target.position;
            }
        }
    }

    public class GoToBodyPart : MonoBehaviour
    {
        public enum BodyPart
        {
            Head,
            Torso,
            Hip,
            LeftHand
        }

        public BodyPart part;
        private bool done;

        /// <summary>Moves this object under the named body part of the unit above it, once.</summary>
        public void GoToPart()
        {
            if (done)
            {
                return;
            }
            DataHandler data = GetComponentInParent<Unit>()?.data;
            if (data == null)
            {
                return;
            }
            Transform target = part == BodyPart.Head ? data.head
                : part == BodyPart.Torso ? data.torso
                : part == BodyPart.Hip ? data.hip
                : part == BodyPart.LeftHand ? data.leftHand
                : data.rightHand;
            if (target != null)
            {
                transform.SetParent(target, false);
            }
            done = true;
        }
    }

    public class SetParent : MonoBehaviour
    {
        public Transform targetParent;

        public void Doit()
        {
            transform.SetParent(targetParent, true);
        }
    }

    public class UnitDontWalkFor : MonoBehaviour
    {
        public float time = 1f;
    }

    public class EyeSpawner : MonoBehaviour
    {
        public bool randomizeEyes = true;
    }

    public class SpawnAndConnectRigidbody : MonoBehaviour
    {
        public GameObject objectToSpawn;
        public GameObject spawnedObject;

        private void Start()
        {
            Spawn();
        }

        /// <summary>Spawns the object here and joints its rigidbody to this object's rigidbody.</summary>
        public void Spawn()
        {
            if (objectToSpawn == null || spawnedObject != null)
            {
                return;
            }
            spawnedObject = Instantiate(objectToSpawn, transform.position, transform.rotation);
            Rigidbody own = GetComponentInParent<Rigidbody>();
            Rigidbody spawned = spawnedObject.GetComponent<Rigidbody>();
            if (own != null && spawned != null)
            {
                JointActions.AttachJoint(spawned, own, 0f, 0f, true, true, 0f);
            }
        }
    }

    public class Level : MonoBehaviour
    {
        public float level = 1f;
        public float levelMultiplier = 1f;
    }

    public class FreezeBody : MonoBehaviour
    {
        public bool freezePosisiton = true;
        public bool freezeRotation;
    }
}

namespace Stitcher
{
    public class TransformCatalog : MonoBehaviour
    {
        public enum RigType
        {
            Humanoid,
            Minotaur
        }

        private static readonly Dictionary<RigType, List<string>> s_bones = new Dictionary<RigType, List<string>>();

        public RigType rigType;
        public List<string> boneNames = new List<string>();

        private void Awake()
        {
            s_bones[rigType] = boneNames;
        }

        /// <summary>The bone names of the loaded catalog for this rig type; empty when none is loaded.</summary>
        public static List<string> GetBoneNames(RigType rigType)
        {
            return s_bones.TryGetValue(rigType, out List<string> names) ? names : new List<string>();
        }
    }
}

/*
 * Lets a unit summon other units onto its own team during battle, placed near the owner. Start
 * waits a frame, then finds the owning unit and this spawner's position among that unit's
 * spawners, and loads the settings stored for that position; Update does nothing until both are
 * set. Each frame, Update asks the schedule how many units to create. SpawnConfiguredUnit creates
 * them, and what it records feeds the next Advance call. OnDestroy releases the lease made when a
 * blueprint was cloned for multipliers.
 */
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>Runtime behaviour of each spawner ability. Its owner is the nearest unit parent.</summary>
    public sealed class SpawnerAbilityBehaviour : MonoBehaviour
    {
        private Unit                  m_owner;
        private GameStateManager      m_gameStateManager;
        private SpawnerAbilitySettings m_settings;
        private UnitBlueprint         m_spawnBlueprint;
        private SpawnerSchedule       m_schedule;
        private SpawnerBlueprintLease m_recipe;
        /// <summary>
        /// Summons still alive from this spawner. Update prunes the list, passes its count to the
        /// schedule, and clears it outside battle.
        /// </summary>
        private readonly List<Unit>   m_summons = new List<Unit>();
        /// <summary>
        /// Makes the missing-blueprint warning appear once per spawner instead of on every failed
        /// spawn.
        /// </summary>
        private bool                  m_warnedMissingBlueprint;

        System.Collections.IEnumerator Start()
        {
            // Resolves the owner only after one frame has passed, so the lookup sees the hierarchy
            // as it stands then.
            yield return null;
            m_owner = GetComponentInParent<Unit>();
            if (m_owner == null) yield break;
            // Collects the owner's spawners, inactive ones included, but drops any whose nearest
            // Unit parent is a different, nested unit. The index in this list selects the
            // settings; for example, the second spawner on a unit reads index 1.
            SpawnerAbilityBehaviour[] owned = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(m_owner.GetComponentsInChildren<SpawnerAbilityBehaviour>(true),
                    spawner => spawner.GetComponentInParent<Unit>() == m_owner));
            int spawnerIndex = System.Array.IndexOf(owned, this);
            // Without settings, m_settings stays null and Update returns immediately for the life
            // of this component.
            if (spawnerIndex < 0 || !SpawnerAbilityData.TryGetRuntimeSettings(m_owner.unitBlueprint, spawnerIndex, out SpawnerAbilitySettings settings)) yield break;
            m_settings = settings;
            m_gameStateManager = ServiceLocator.GetService<GameStateManager>();
            m_schedule = new SpawnerSchedule(m_settings);
        }

        void Update()
        {
            if (m_owner == null || m_settings == null) return;
            // A dead owner disables the component, so Update stops running and no further summons
            // appear.
            if (m_owner.dead || m_owner.data == null || m_owner.data.Dead || m_owner.data.health <= 0f)
            {
                enabled = false;
                return;
            }

            // A missing GameStateManager counts as not in battle.
            bool battleStarted = m_gameStateManager != null &&
                m_gameStateManager.GameState == GameState.BattleState;
            m_summons.RemoveAll(unit => unit == null || unit.dead || unit.data == null ||
                unit.data.Dead || unit.data.health <= 0f);
            // Advance gets the battle flag, whether this machine controls the owner, the frame
            // time and the living count. It returns how many units to spawn this frame.
            int count = m_schedule.Advance(battleStarted, !m_owner.IsRemotelyControlled, Time.deltaTime,
                m_summons.Count);
            if (!battleStarted) m_summons.Clear();
            for (int i = 0; i < count; i++) SpawnConfiguredUnit();
        }

        void SpawnConfiguredUnit()
        {
            // Resolved lazily and kept. While the lookup returns null, each spawn attempt tries
            // again.
            if (m_spawnBlueprint == null)
            {
                m_spawnBlueprint = DM.ContentDatabase.Instance()?.GetUnitBlueprint(m_settings.UnitId);
                // With multipliers, a clone is changed instead of the database blueprint. The
                // clone gets the formation, weapon, ability, default and spawner data registered
                // for the original, then the multipliers, then a lease.
                if (m_spawnBlueprint != null && m_settings.HasMultipliers)
                {
                    UnitBlueprint original = m_spawnBlueprint;
                    m_spawnBlueprint = Instantiate(original);
                    UnitFormationData.Set(m_spawnBlueprint, UnitFormationData.Get(original));
                    UnitWeaponData.Copy(m_spawnBlueprint, original);
                    UnitAbilityData.Copy(m_spawnBlueprint, original);
                    UnitDefaultsData.Inherit(m_spawnBlueprint, original);
                    // Keep nested spawner prefabs capable of spawning on the clone as well.
                    SpawnerAbilityData.Copy(m_spawnBlueprint, original);
                    m_settings.ApplyMultipliers(m_spawnBlueprint);
                    m_recipe = new SpawnerBlueprintLease(m_spawnBlueprint);
                }
            }
            if (m_spawnBlueprint == null)
            {
                if (!m_warnedMissingBlueprint)
                {
                    BetterTracingPlugin.LogPluginWarning(
                        $"Spawner on '{m_owner?.unitBlueprint?.Entity?.Name}' could not resolve unit " +
                        $"{m_settings.UnitId.m_modID}:{m_settings.UnitId.m_ID}.");
                    m_warnedMissingBlueprint = true;
                }
                return;
            }

            Vector3 separation = GetSpawnSeparationOffset();
            if (m_settings.SpawnSpread > 0f)
            {
                Vector2 planar = Random.insideUnitCircle * m_settings.SpawnSpread;
                separation += new Vector3(planar.x, 0f, planar.y);
            }
            Vector3 position = m_settings.SpawnLevel == SpawnerSpawnLevel.Head
                ? GetHeadLevelPosition(separation)
                : GetGroundLevelPosition(separation);
            // Owner's flat facing turned about the vertical axis by Facing degrees.
            Quaternion rotation = GetOwnerFacingRotation() * Quaternion.Euler(0f, m_settings.Facing, 0f);
            try
            {
                m_spawnBlueprint.Spawn(position, rotation, m_owner.Team, out Unit summon);
                // Only a returned unit counts toward the schedule and the living list.
                if (summon == null) return;
                m_schedule.RecordSpawn();
                m_summons.Add(summon);
                if (m_recipe != null)
                    summon.gameObject.AddComponent<SpawnerSummonRecipe>().Bind(m_recipe);

                PlacementSpawnEffects placementEffect = summon.GetComponentInChildren<PlacementSpawnEffects>();
                // The summon's placement effect object is removed before the configured effect
                // plays.
                if (placementEffect != null) Destroy(placementEffect.gameObject);
                // A chosen visual replaces native summon FX rather than adding to the vanilla spawn effect.
                SpawnerSpawnEffects.Play(summon, m_settings);
            }
            catch (System.Exception error)
            {
                // A failed spawn is logged and not recorded; the loop in Update still tries its
                // remaining count.
                BetterTracingPlugin.LogPluginWarning($"Spawner could not create '{m_spawnBlueprint.Entity?.Name}': {error.GetType().Name}: {error.Message}");
            }
        }

        /// <summary>Spawn at the owner's head height, falling back to the main rig or this transform.</summary>
        Vector3 GetHeadLevelPosition(Vector3 separation)
        {
            if (m_owner?.data?.head != null) return m_owner.data.head.position + separation;
            // Fallback order: head position, then main rig raised 0.75 m, then this transform
            // raised 1 m.
            if (m_owner?.data?.mainRig != null) return m_owner.data.mainRig.position + Vector3.up * 0.75f + separation;
            return transform.position + Vector3.up + separation;
        }

        /// <summary>Cast down from above the owner and use the first walkable surface below it.</summary>
        Vector3 GetGroundLevelPosition(Vector3 separation)
        {
            // The ray starts 2 m above the head, or 4 m above this transform, shifted by the
            // separation. It reaches 30 m down.
            Vector3 castOrigin = (m_owner?.data?.head != null
                ? m_owner.data.head.position + Vector3.up * 2f
                : transform.position + Vector3.up * 4f) + separation;
            RaycastHit[] hits = Physics.RaycastAll(castOrigin, Vector3.down, 30f, ~0,
                QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            foreach (RaycastHit hit in hits)
            {
                // Skips slopes whose normal has y below 0.45 (steeper than about 63 degrees) and
                // any collider belonging to a unit, summons included.
                if (hit.collider == null || hit.normal.y < 0.45f || hit.collider.GetComponentInParent<Unit>() != null) continue;
                return hit.point + Vector3.up * 0.04f;
            }
            // With no usable surface, the owner's position plus the separation is used.
            return (m_owner != null ? m_owner.transform.position : transform.position) + separation;
        }

        Vector3 GetSpawnSeparationOffset()
        {
            // An explicit SpawnDistance replaces the automatic clearance.
            if (m_settings.SpawnDistance > 0f) return GetOwnerFlatForward() * m_settings.SpawnDistance;

            // Spawn just past the summoner's body profile so summons do not clip the summoner.
            float summonerProfile = 1f;
            if (m_owner != null)
            {
                Vector3 scale = m_owner.transform.lossyScale;
                summonerProfile = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                if (m_owner.unitBlueprint != null)
                    summonerProfile = Mathf.Max(summonerProfile, m_owner.unitBlueprint.sizeMultiplier);
            }
            float summonProfile = m_spawnBlueprint != null ? Mathf.Max(0.25f, m_spawnBlueprint.sizeMultiplier) : 1f;
            // Example: an owner with scale 1 and size 1 and a summon of size 1 give 0.95 + 0.8 +
            // 0.45 = 2.2 m, which lies inside the 1.75–9 m clamp. SpawnConfiguredUnit resolves
            // m_spawnBlueprint first, so a cloned size already includes the multiplier.
            float distance = Mathf.Clamp(summonerProfile * 0.95f + summonProfile * 0.8f + 0.45f, 1.75f, 9f);
            return GetOwnerFlatForward() * distance;
        }

        Vector3 GetOwnerFlatForward()
        {
            Vector3 forward = m_owner?.data?.characterForwardObject != null
                ? m_owner.data.characterForwardObject.forward
                : (m_owner != null ? m_owner.transform.forward : Vector3.forward);
            forward.y = 0f;
            // A facing that is almost vertical flattens to near zero length, so world forward is
            // used instead.
            return forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
        }

        Quaternion GetOwnerFacingRotation()
        {
            return Quaternion.LookRotation(GetOwnerFlatForward(), Vector3.up);
        }

        void OnDestroy()
        {
            m_recipe?.Release();
        }
    }
}

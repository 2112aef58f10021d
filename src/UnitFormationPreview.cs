/*
 * Spawns preview copies of a formation's companion units around the unit editor's spawn point,
 * then refits the editor camera so they and the editor's own unit are in view. RequestRefresh
 * attaches one overlay to each manager and starts at most one Rebuild coroutine; requests made
 * before that coroutine runs only set a flag, so they merge into one pass. Each pass compares the
 * team, formation object and a displayed snapshot with the current state, then either just
 * reframes or clears the old actors and runs RebuildPreview, which spawns one member per frame
 * from cached recipe copies. Frame saves the camera spinner's focus and distances before changing
 * them, and RestoreFrame puts them back when actors are cleared or the primary unit is about to
 * respawn. Harmony patches on RespawnUnit, TestUnit and DestroyUnit drive these calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

    /// <summary>
    /// Shows every companion of the inspected unit in the editor by spawning preview copies around the editor's spawn point
    /// and framing the camera around the whole group.
    /// </summary>
    internal sealed class UnitFormationPreview : MonoBehaviour
{
    /// <summary>
    /// Reflection handles to editor and camera fields; SpawnedBase holds the editor's primary unit
    /// objects, which Rebuild reads and Frame includes in its bounds.
    /// </summary>
    private static readonly FieldInfo SpawnedBase = AccessTools.Field(typeof(UnitEditorManager), "spawnedBase");
    private static readonly FieldInfo Distance = AccessTools.Field(typeof(CameraSpinner), "distance");
    private static readonly FieldInfo DistanceVelocity = AccessTools.Field(typeof(CameraSpinner), "distanceVelocity");
    private static readonly FieldInfo MaxDistance = AccessTools.Field(typeof(CameraSpinner), "maxDistance");
    private static readonly FieldInfo Riders = AccessTools.Field(typeof(UnitBlueprint), "Riders");
    /// <summary>
    /// Companion objects spawned for the preview; ClearActors destroys them, and Frame includes
    /// them in its bounds.
    /// </summary>
    private readonly List<GameObject> _objects = new List<GameObject>();
    private FormationPreviewRecipes _recipes;
    /// <summary>
    /// Formation and library revision currently shown; set to null on clear, so the next pass must
    /// rebuild.
    /// </summary>
    private FormationPreviewSnapshot _displayed;
    private UnitFormation _editorFormation;
    /// <summary>
    /// First non-null editor object at the last pass; when it changes but nothing else does, the
    /// pass only reframes.
    /// </summary>
    private GameObject _primary;
    private Team _team;
    /// <summary>
    /// Set by RequestRefresh and cleared at the top of each loop pass, so a request made during a
    /// pass causes one more pass.
    /// </summary>
    private bool _requested;
    private UnitEditorManager _manager;
    private Coroutine _refresh;
    /// <summary>
    /// When true, the three fields below hold the camera state from before framing, and
    /// RestoreFrame applies them.
    /// </summary>
    private bool _framed;
    private Vector3 _originalFocus;
    private float _originalDistance;
    private float _originalMaxDistance;

    /// <summary>
    /// Return the overlay owned by a specific manager. Never borrow a different manager's
    /// overlay as a fallback: a stale borrow would make an inactive manager repair or adopt
    /// actors that belong to another editor instance.
    /// </summary>
    internal static UnitFormationPreview Find(UnitEditorManager manager) => manager != null ? manager.GetComponent<UnitFormationPreview>() : null;

    /// <summary>
    /// Coalesce edits, changed companions and asynchronous primary actors into at most one reconciliation for the current primary
    /// actor.
    /// </summary>
    internal static void RequestRefresh(UnitEditorManager manager)
    {
        if (manager == null) return;
        // _manager is set even when the request is then dropped, so Clear and RestoreFrame still
        // know which spinner to reset.
        var overlay = Find(manager) ?? manager.gameObject.AddComponent<UnitFormationPreview>();
        overlay._manager = manager;
        if (UnitEditorManager.isTestingUnit || !manager.isActiveAndEnabled) return;
        overlay._requested = true;
        // If a coroutine is already running, the flag set above is enough, because its loop checks
        // the flag again.
        if (overlay._refresh == null) overlay._refresh = overlay.StartCoroutine(overlay.Rebuild());
    }

    private IEnumerator Rebuild()
    {
        try
        {
            while (_requested)
            {
                // Waiting one frame first lets all requests from that frame merge; clearing the
                // flag after the wait means any request made during this pass runs the loop again.
                yield return null; _requested = false;
                // Leaving here ends the coroutine, and the finally block clears _refresh so the
                // next request can start a new one.
                if (_manager == null || UnitEditorManager.isTestingUnit || _manager.UnitSpawnPoint == null) yield break;
                var all = SpawnedBase.GetValue(_manager) as GameObject[];
                var primary = all?.FirstOrDefault(item => item != null);
                // Without a Unit on the first editor object, the pass stops and leaves any
                // existing preview as it is.
                if (primary?.GetComponent<Unit>() == null) yield break;
                var formation = UnitFormationData.ForEditor(_manager);
                // When the team, formation and displayed actors are unchanged, skip the rebuild and only reframe for a new primary.
                if (_team == _manager.currentTeam && ReferenceEquals(_editorFormation, formation) && _displayed?.Matches(formation, FormationPreviewRecipes.LibraryRevision) == true && _objects.All(item => item != null))
                {
                    if (_primary != primary && _objects.Count > 0) Frame(all);
                    _primary = primary;
                    continue;
                }
                ClearActors();
                // The recipe cache belongs to one formation object; it is disposed only when that
                // object changes, so a rebuild for the same formation reuses its copies.
                if (!ReferenceEquals(_editorFormation, formation)) _recipes?.Dispose();
                _editorFormation = formation;
                // The snapshot is stored only once RebuildPreview has finished; if spawning is cut
                // short, _displayed stays null from ClearActors and the next request rebuilds.
                var snapshot = new FormationPreviewSnapshot(formation, FormationPreviewRecipes.LibraryRevision);
                var rebuild = RebuildPreview(snapshot.Formation, all);
                while (rebuild.MoveNext()) yield return rebuild.Current;
                _displayed = snapshot;
                _primary = primary; _team = _manager.currentTeam;
            }
        }
        finally { _refresh = null; }
    }

    /// <summary>
    /// Copies the blueprint through CreateCopy with the source's GUID, then assigns the riders by
    /// reflection, the mount and the formation data, so a copied companion keeps its own formation.
    /// </summary>
    private UnitBlueprint CopyRecipe(UnitBlueprint source)
    {
        var copy = UnitFormationData.ResolveMember(UnitFormationData.CreateCopy(source, source.Entity.GUID));
        Riders.SetValue(copy, Riders.GetValue(source));
        copy.Mount = source.Mount; copy.forceNoRandomSize = true;
        UnitFormationData.Set(copy, UnitFormationData.Get(source));
        return copy;
    }

    // Preview recipes are copied only when necessary; each spawned companion is made invulnerable, unrandomized and frozen.
    private IEnumerator RebuildPreview(UnitFormation formation, GameObject[] mainObjects)
    {
        // Destroy is the callback for discarded nested copies; Begin and End bracket one pass with
        // the library revision.
        _recipes ??= new FormationPreviewRecipes(CopyRecipe, nested => UnityEngine.Object.Destroy(nested));
        _recipes.Begin(FormationPreviewRecipes.LibraryRevision);
        foreach (var member in formation.units)
        {
            // Checked again for each member because the loop yields between members.
            if (_manager == null || UnitEditorManager.isTestingUnit) yield break;
            var unit = UnitFormationData.ResolveMember(member); if (unit?.UnitBase == null) continue;
            var recipe = default(UnitBlueprint);
            try
            {
                recipe = _recipes.Get(unit);
                var origin = _manager.UnitSpawnPoint.position;
                var rotation = _manager.UnitSpawnPoint.rotation;
                // For example, a spawn point at the origin facing forward with member
                // LocalPosition (2,0,-1) gives (2,0,-1), which GroundPosition then drops onto the
                // ground found by a ray cast from 5 units above the spawn height.
                var position = UnitFormationRuntime.GroundPosition(UnitFormationRuntime.WorldPosition(origin, rotation, member), origin.y);
                // The member's yaw is added on top of the spawn point's rotation.
                var companions = recipe.Spawn(position, rotation * Quaternion.Euler(0f, member.rotation, 0f), _manager.currentTeam, out _, 1f, false, true);
                foreach (var companion in companions ?? Array.Empty<GameObject>())
                {
                    // An object that appears twice is recorded once.
                    if (companion == null || _objects.Contains(companion)) continue;
                    _objects.Add(companion);
                    var actor = companion.GetComponent<Unit>(); if (actor == null) continue;
                    actor.GetComponentInChildren<HealthHandler>()?.SetInvulnerable(true);
                    foreach (var holder in companion.GetComponentsInChildren<RigidbodyHolder>()) holder.randomizeRigidbodySizes = false;
                    foreach (var eyes in companion.GetComponentsInChildren<EyeSpawner>()) eyes.randomizeEyes = false;
                    if (!actor.IsRider) actor.FreezeBody();
                }
            }
            catch (Exception ex) { BetterTracingPlugin.LogPluginWarning($"Could not preview companion {unit.Name}: {ex.Message}"); }
            // One member is spawned per frame.
            yield return null;
        }
        _recipes.End();
        // With nothing spawned, the camera is left alone; otherwise framing waits one more frame
        // and checks the manager and test mode again.
        if (_objects.Count == 0) yield break;
        yield return null; if (_manager == null) yield break;
        if (UnitEditorManager.isTestingUnit) yield break; Frame(mainObjects);
    }

    /// <summary>
    /// Builds bounds from enabled MeshRenderer and SkinnedMeshRenderer components of the primary
    /// objects and the companions; renderers of any other kind are ignored.
    /// </summary>
    private void Frame(GameObject[] mainObjects)
    {
        var spinner = _manager.m_CameraSpinner; var camera = _manager.m_Camera;
        if (spinner == null || camera == null) return;
        // Frame the visible mesh renderers of the primary unit and all companions.
        var bounds = default(Bounds); var found = false;
        foreach (var actor in (mainObjects ?? Array.Empty<GameObject>()).Concat(_objects).Where(item => item != null))
            foreach (var renderer in actor.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
                if (!found) { bounds = renderer.bounds; found = true; } else bounds.Encapsulate(renderer.bounds);
            }
        if (!found) return;
        // These saved values are what RestoreFrame puts back.
        _originalFocus = spinner.transform.position; _originalDistance = (float)Distance.GetValue(spinner); _originalMaxDistance = (float)MaxDistance.GetValue(spinner); _framed = true;
        spinner.transform.position = bounds.center;
        // Move the camera back far enough that the bounding sphere fits the field of view, plus a small margin; never closer than before.
        var fov = camera.fieldOfView * Mathf.Deg2Rad * 0.5f;
        // On a portrait view the horizontal half-angle is the narrower one. For example, with
        // aspect 0.5 and a 30° vertical half-angle: atan(tan 30° × 0.5) ≈ 16.1°.
        if (camera.aspect < 1f) fov = Mathf.Atan(Mathf.Tan(fov) * camera.aspect);
        // Example: 60° fov at aspect 1.78 gives a 30° half-angle; extents magnitude 4 plus camera
        // height 1 gives (5 × 1.12) / sin 30° = 11.2. The 0.01 floor keeps the divisor above zero.
        var required = (bounds.extents.magnitude + Mathf.Abs(camera.transform.localPosition.y)) * 1.12f / Mathf.Sin(Mathf.Max(0.01f, fov));
        var distance = Mathf.Max(_originalDistance, required);
        // The distance velocity is zeroed along with the jump. Max distance is raised to at least
        // 1.5 times the new distance (16.8 in the example above), and never set below its original
        // value.
        Distance.SetValue(spinner, distance); DistanceVelocity.SetValue(spinner, 0f); MaxDistance.SetValue(spinner, Mathf.Max(_originalMaxDistance, distance * 1.5f));
        camera.transform.localPosition = new Vector3(0f, camera.transform.localPosition.y, -distance);
    }

    /// <summary>
    /// Stops any pending pass and drops queued requests before destroying actors, so a stopped
    /// spawn loop cannot add more; _refresh is set to null here directly.
    /// </summary>
    internal void Clear() { if (_refresh != null) StopCoroutine(_refresh); _refresh = null; _requested = false; ClearActors(); }
    /// <summary>
    /// Setting _primary to null makes the next unchanged pass reframe around the respawned unit.
    /// </summary>
    internal void PreparePrimaryRespawn() { RestoreFrame(); _primary = null; }
    private void ClearActors()
    {
        _displayed = null; _primary = null;
        // SetActive(false) hides each object at once, because Destroy only takes effect at the end
        // of the frame.
        foreach (var item in _objects) if (item != null) { item.SetActive(false); UnityEngine.Object.Destroy(item); }
        _objects.Clear(); RestoreFrame();
    }
    private void RestoreFrame()
    {
        var spinner = _manager?.m_CameraSpinner;
        if (_framed && spinner != null)
        {
            spinner.transform.position = _originalFocus; Distance.SetValue(spinner, _originalDistance); DistanceVelocity.SetValue(spinner, 0f); MaxDistance.SetValue(spinner, _originalMaxDistance);
            var camera = _manager.m_Camera;
            // The camera's position is reset only while it is still a child of the spinner.
            if (camera != null && camera.transform.parent == spinner.transform) camera.transform.localPosition = new Vector3(0f, camera.transform.localPosition.y, -_originalDistance);
        }
        _framed = false;
    }
    /// <summary>
    /// Recipe copies live as long as the overlay.
    /// </summary>
    private void OnDestroy() { Clear(); _recipes?.Dispose(); }
}

[HarmonyLib.HarmonyPatch(typeof(UnitEditorManager), "RespawnUnit")]
internal static class FormationPreviewRespawnPatch
{
    /// <summary>
    /// Vanilla level changes call RespawnUnit() directly, not SetCurrentUnit(). Restore the camera before the editor respawns
    /// its unit and request a refresh afterwards.
    /// </summary>
    static void Prefix(UnitEditorManager __instance) => UnitFormationPreview.Find(__instance)?.PreparePrimaryRespawn();
    /// <summary>
    /// Refreshes after the editor has spawned its new primary unit.
    /// </summary>
    static void Postfix(UnitEditorManager __instance) => UnitFormationPreview.RequestRefresh(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(UnitEditorManager), "TestUnit")]
internal static class FormationPreviewTestPatch
{
    /// <summary>
    /// Entering test mode removes the preview and stops any pending rebuild.
    /// </summary>
    private static void Prefix(UnitEditorManager __instance) => UnitFormationPreview.Find(__instance)?.Clear();
}
[HarmonyLib.HarmonyPatch(typeof(UnitEditorManager), "DestroyUnit")]
internal static class FormationPreviewDestroyPatch
{
    /// <summary>
    /// Removes the preview when the editor destroys its unit.
    /// </summary>
    private static void Prefix(UnitEditorManager __instance) => UnitFormationPreview.Find(__instance)?.Clear();
}

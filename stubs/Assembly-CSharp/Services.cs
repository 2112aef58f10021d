// Stand-in for the game's global services, game state and game modes (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

// Global registry of the game's services, by type.
public static class ServiceLocator
{
    static readonly Dictionary<Type, object> s_services = new Dictionary<Type, object>();

    // The registered instance of T (or of a type derived from T); null when none is registered or it was destroyed.
    public static T GetService<T>() where T : class
    {
        if (s_services.TryGetValue(typeof(T), out object service)) return Alive(service) as T;
        foreach (object candidate in s_services.Values)
            if (candidate is T match && Alive(candidate) != null) return match;
        return null;
    }

    public static void Register<T>(T service) where T : class
    {
        if (service == null) s_services.Remove(typeof(T));
        else s_services[typeof(T)] = service;
    }

    static object Alive(object service) => service is UnityEngine.Object unityObject && unityObject == null ? null : service;
}

namespace Landfall.TABS.GameState
{
    public enum GameState
    {
        PlacementState = 2,
        BattleState,
        Gameplay,
        SandboxGame,
    }

    // The current phase of the game.
    public class GameStateManager
    {
        public GameState GameState { get; private set; }

        public event Action<GameState> OnGameStateChanged;

        public void EnterPlacementState() => SetState(GameState.PlacementState);

        public void EnterBattleState() => SetState(GameState.BattleState);

        public void SetState(GameState state)
        {
            if (GameState == state) return;
            GameState = state;
            OnGameStateChanged?.Invoke(state);
        }
    }

    // Effects played where a unit is placed.
    public class PlacementSpawnEffects : MonoBehaviour
    {
        public GameObject effect;
    }
}

namespace Landfall.TABS.GameMode
{
    // A game mode keeps the units placed in it, per team.
    public class GameModeBase
    {
        readonly Dictionary<Team, List<Unit>> m_units = new Dictionary<Team, List<Unit>>();

        public virtual void OnUnitSpawned(Unit unit, Team team)
        {
            if (unit == null) return;
            if (!m_units.TryGetValue(team, out List<Unit> units)) m_units[team] = units = new List<Unit>();
            if (!units.Contains(unit)) units.Add(unit);
        }

        public virtual void OnUnitRemoved(Unit unit, Team team)
        {
            if (m_units.TryGetValue(team, out List<Unit> units)) units.Remove(unit);
        }
    }

    public class OnlineMultiplayerGameMode : GameModeBase
    {
    }

    public class UnitCreatorGameMode : GameModeBase
    {
    }

    public class GameModeService
    {
        public GameModeBase CurrentGameMode { get; set; }
    }
}

namespace Landfall.TABS
{
    // A handle by which other systems refer to a placed unit.
    public class RuntimeReference
    {
        public RuntimeReference(int id, Unit unit)
        {
            Id = id;
            Unit = unit;
        }

        public int Id { get; }
        public Unit Unit { get; }
    }

    public class RuntimeReferenceService
    {
        readonly List<RuntimeReference> m_references = new List<RuntimeReference>();

        public RuntimeReference CreateReference(Unit unit)
        {
            var reference = new RuntimeReference(m_references.Count + 1, unit);
            m_references.Add(reference);
            return reference;
        }
    }

    public static class TABSSceneManager
    {
        public static bool IsLoading { get; set; }
    }

    // Pooled objects hand themselves back to their pool instead of being destroyed.
    public static class GameObjectPooling
    {
        public interface IPoolable
        {
            bool IsManagedByPool { get; }
            Action ReleaseSelf { get; }
        }
    }
}

namespace Landfall.TABS.RuntimeCleanup
{
    // Objects created during a battle, destroyed together when the battle is cleaned up.
    public class RuntimeGarbageCollector
    {
        readonly List<GameObject> m_objects = new List<GameObject>();

        public void AddGameObject(GameObject gameObject)
        {
            if (gameObject != null && !m_objects.Contains(gameObject)) m_objects.Add(gameObject);
        }

        public void CleanUp()
        {
            foreach (GameObject gameObject in m_objects)
                if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
            m_objects.Clear();
        }
    }
}

namespace TFBGames
{
    public static class FixedTimeStepService
    {
        // The factor applied to small per-step forces.
        public static float SmallForceCoefficient = 1f;
    }
}

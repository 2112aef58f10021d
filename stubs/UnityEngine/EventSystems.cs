// Stand-in for the engine's UnityEngine.EventSystems (event system, event data, handler interfaces), written from the mod's calls; not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components; the engine's messages are virtual so that derived components can extend them.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        /// <summary>Whether the component lives on a RectTransform (the engine puts one on the object when it is added).</summary>
        internal virtual bool needsRect { get { return true; } }

        /// <summary>The object's RectTransform; a plain Transform is replaced by one first.</summary>
        internal static RectTransform RectOf(Component component)
        {
            if (component == null || component.gameObject == null) return null;
            if (component.transform is RectTransform rect) return rect;
            return component.gameObject.AddComponent<RectTransform>();
        }

        protected virtual void Awake()
        {
            if (needsRect) RectOf(this);
        }

        protected virtual void OnEnable() { }

        protected virtual void Start() { }

        protected virtual void OnDisable() { }

        protected virtual void OnDestroy() { }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public enum MoveDirection
    {
        Left,
        Up,
        Right,
        Down,
        None
    }

    public class BaseEventData
    {
        private readonly EventSystem _eventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            _eventSystem = eventSystem;
        }

        public bool used { get; private set; }

        public void Use() { used = true; }

        public void Reset() { used = false; }

        public GameObject selectedObject
        {
            get { return _eventSystem != null ? _eventSystem.currentSelectedGameObject : null; }
            set { if (_eventSystem != null) _eventSystem.SetSelectedGameObject(value, this); }
        }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }

        public MoveDirection moveDir { get; set; } = MoveDirection.None;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public float distance;
        public int depth;
        public int sortingOrder;
        public Vector2 screenPosition;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public bool eligibleForClick { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        /// <summary>
        /// The stub always gives null. Unity gives the camera of the raycaster that was hit when
        /// the press began.
        /// </summary>
        public Camera pressEventCamera { get { return null; } }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }

    /// <summary>Sends an event to every enabled component of an object that handles it.</summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var handlers = new List<T>();
            foreach (var component in target.GetComponents<Component>())
            {
                if (!(component is T handler)) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                handlers.Add(handler);
            }
            foreach (var handler in handlers) functor(handler, eventData);
            return handlers.Count > 0;
        }
    }

    /// <summary>Where the input module reads the pointer; input does nothing here, so it reports no presses.</summary>
    public class BaseInput : UIBehaviour
    {
        internal override bool needsRect { get { return false; } }

        public virtual Vector2 mousePosition { get { return Vector2.zero; } }

        public virtual bool GetMouseButtonDown(int button) { return false; }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        internal override bool needsRect { get { return false; } }

        private BaseInput _input;

        public BaseInput input
        {
            get
            {
                if (_input == null)
                {
                    _input = GetComponent<BaseInput>() ?? gameObject.AddComponent<BaseInput>();
                }
                return _input;
            }
        }
    }

    /// <summary>Holds the selection, sends select/deselect events and asks the raycasters what lies under a pointer.</summary>
    public class EventSystem : UIBehaviour
    {
        internal override bool needsRect { get { return false; } }

        private static readonly List<EventSystem> s_systems = new List<EventSystem>();
        private GameObject _selected;
        private bool _selecting;

        public static EventSystem current
        {
            get { return s_systems.Count > 0 ? s_systems[0] : null; }
            set
            {
                s_systems.Remove(value);
                if (value != null) s_systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject { get { return _selected; } }

        public bool alreadySelecting { get { return _selecting; } }

        public BaseInputModule currentInputModule { get { return GetComponent<BaseInputModule>(); } }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call made during a select or deselect event returns silently here. Unity
            // logs an error before returning.
            if (_selecting || selected == _selected) return;
            _selecting = true;
            var previous = _selected;
            _selected = selected;
            ExecuteEvents.Execute<IDeselectHandler>(previous, pointer, (handler, data) => handler.OnDeselect(data));
            ExecuteEvents.Execute<ISelectHandler>(selected, pointer, (handler, data) => handler.OnSelect(data));
            _selecting = false;
        }

        /// <summary>What every active raycaster finds under the pointer, the topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var raycaster in FindObjectsOfType<BaseRaycaster>())
                if (raycaster.isActiveAndEnabled) raycaster.Raycast(eventData, raycastResults);
            // Results are ordered by sortingOrder and then depth only. Unity's comparer also
            // weighs the module, sorting layer and distance, so hits that tie here can come out in
            // another order.
            raycastResults.Sort((a, b) => a.sortingOrder != b.sortingOrder
                ? b.sortingOrder.CompareTo(a.sortingOrder) : b.depth.CompareTo(a.depth));
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_systems.Contains(this)) s_systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_systems.Remove(this);
            base.OnDisable();
        }
    }
}

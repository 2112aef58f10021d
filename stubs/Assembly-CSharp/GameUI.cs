// Stand-in for the game's shared UI classes (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GamepadUI
{
}

namespace GamepadUI.InputManager
{
    public static class InputManagerNamespace { }
}

namespace GamepadUI.StateManager.Core
{
    // ACTIVE is the spelling some callers use for an open component.
    public enum UIState
    {
        Closed = 0,
        Opened = 1,
        ACTIVE = Opened,
    }

    // A page or panel that can be opened and closed, with the navigation group it brings along.
    public class UIComponent : MonoBehaviour
    {
        public UIState State;
        public UINavigationGroup navigationGroup;
        private bool m_hasFocus = true;

        public bool IsOpen => State != UIState.Closed;

        // Every component brings its navigation group.
        protected virtual void Awake()
        {
            if (navigationGroup == null) navigationGroup = GetComponent<UINavigationGroup>() ?? gameObject.AddComponent<UINavigationGroup>();
        }

        public bool HasFocus => m_hasFocus;

        public virtual void Open()
        {
            gameObject.SetActive(true);
            State = UIState.Opened;
            m_hasFocus = true;
        }

        public virtual void Close()
        {
            State = UIState.Closed;
            m_hasFocus = false;
            if (this != null) gameObject.SetActive(false);
        }

        public virtual void SetFocus(bool focus)
        {
            m_hasFocus = focus;
            if (navigationGroup != null) navigationGroup.NavigationEnabled = focus;
        }
    }

    // The state manager's record of one open component.
    public class UIComponentContainer
    {
        public UIComponent Component;

        public UIComponentContainer(UIComponent component)
        {
            Component = component;
        }
    }

    // One tab: the toggle that shows it and the menu it shows.
    [Serializable]
    public class TabbedUIPage
    {
        public Button toggleTab;
        public UIComponent tabSubMenu;
    }

    // A component whose content is split into tabs; one tab's menu is shown at a time.
    public class TabbedUIComponent : UIComponent
    {
        [SerializeField] protected TabbedUIPage[] TABS = Array.Empty<TabbedUIPage>();
        [SerializeField] protected int currentPage;

        protected virtual void Start()
        {
            SwitchTab(IsTabValid(currentPage) ? currentPage : 0, true, true);
        }

        public virtual bool IsTabValid(int index) =>
            TABS != null && index >= 0 && index < TABS.Length && TABS[index] != null;

        // Shows the tab's menu and hides the others; an invalid tab is ignored unless forced.
        public virtual void SwitchTab(int index, bool force = false, bool instant = false)
        {
            if (!IsTabValid(index)) return;
            if (!force && index == currentPage && TABS[index].tabSubMenu != null && TABS[index].tabSubMenu.IsOpen) return;
            currentPage = index;
            for (int i = 0; i < TABS.Length; i++)
            {
                UIComponent menu = TABS[i]?.tabSubMenu;
                if (menu == null) continue;
                if (i == index) menu.Open();
                else if (menu.IsOpen) menu.Close();
            }
        }

        // Each tab's button opens its tab.
        public void SetTabs(TabbedUIPage[] tabs)
        {
            TABS = tabs ?? Array.Empty<TabbedUIPage>();
            for (int i = 0; i < TABS.Length; i++)
            {
                int index = i;
                TABS[i]?.toggleTab?.onClick.AddListener(() => SwitchTab(index));
            }
        }
    }
}

namespace UIStateManager
{
    using GamepadUI.StateManager.Core;

    // Opens one component at a time and remembers the earlier ones, so Back returns to them.
    public class InterfaceStateManager : UINavigationGroupManager
    {
        private UIComponentContainer currentState;
        private readonly List<UIComponentContainer> previousStates = new List<UIComponentContainer>();

        public UIComponent CurrentComponent => currentState?.Component;

        // Opens the component; false when there is none to open.
        public virtual bool OpenUIComponent(UIComponent component, bool keepPrevious = false)
        {
            if (component == null) return false;
            UIComponent current = currentState?.Component;
            if (current != null && current != component)
            {
                previousStates.Add(currentState);
                if (!keepPrevious && current.IsOpen) current.Close();
            }
            previousStates.RemoveAll(state => state.Component == component || state.Component == null);
            component.Open();
            currentState = new UIComponentContainer(component);
            if (component.navigationGroup != null) EnableGroup(component.navigationGroup, true, true);
            return true;
        }

        // Closes the current component and opens the one before it.
        public virtual void GoBack()
        {
            UIComponent current = currentState?.Component;
            if (current != null && current.IsOpen) current.Close();
            if (current?.navigationGroup != null) RemoveGroup(current.navigationGroup);
            currentState = null;
            while (previousStates.Count > 0)
            {
                UIComponentContainer previous = previousStates[previousStates.Count - 1];
                previousStates.RemoveAt(previousStates.Count - 1);
                if (previous.Component == null) continue;
                previous.Component.Open();
                currentState = previous;
                if (previous.Component.navigationGroup != null) EnableGroup(previous.Component.navigationGroup, true, false);
                break;
            }
        }
    }
}

namespace InControl
{
    // The state of one input control for this frame.
    public class InputControl
    {
        public bool WasPressed;
    }
}

namespace I2.Loc
{
    public static class LocNamespace { }
}

namespace Landfall.TABS_Input
{
    using InControl;

    // The player's input actions.
    public class PlayerActions
    {
        private static PlayerActions s_instance;

        public static PlayerActions Instance => s_instance ?? (s_instance = new PlayerActions());

        public InputControl m_back = new InputControl();
    }
}

namespace Landfall.UI
{
    public static class UINamespace { }
}

namespace Landfall.TABS.ModernUI
{
    public static class ModernUINamespace { }
}

// A set of selectables that gamepad navigation moves between while the group is enabled.
public class UINavigationGroup : MonoBehaviour
{
    public bool NavigationEnabled;

    public Selectable FirstSelectable() =>
        GetComponentsInChildren<Selectable>(false).FirstOrDefault(selectable => selectable.IsInteractable());
}

// Keeps the navigation groups of a screen and which of them take navigation.
public class UINavigationGroupManager : MonoBehaviour
{
    private List<UINavigationGroup> navigationGroups = new List<UINavigationGroup>();

    // Enables the group; with exclusive the other groups stop taking navigation, with select its first
    // selectable gets the selection.
    public void EnableGroup(UINavigationGroup group, bool exclusive, bool select)
    {
        if (group == null) return;
        if (!navigationGroups.Contains(group)) navigationGroups.Add(group);
        if (exclusive)
            foreach (UINavigationGroup other in navigationGroups)
                if (other != null && other != group) other.NavigationEnabled = false;
        group.NavigationEnabled = true;
        if (select)
        {
            Selectable first = group.FirstSelectable();
            if (first != null) EventSystem.current?.SetSelectedGameObject(first.gameObject);
        }
    }

    public void RemoveGroup(UINavigationGroup group)
    {
        if (group == null) return;
        group.NavigationEnabled = false;
        navigationGroups.Remove(group);
    }
}

// Turns the camera around a focus point; the camera hangs below it at distance.
public class CameraSpinner : MonoBehaviour
{
    public float rotation;
    public float velocity;
    public float distance = 5f;
    public float distanceVelocity;
    public float yPos;
    public float upDownVelocity;
    public float defaultYValue;
    public float maxDistance = 10f;
    public float minDistance = 1f;

    protected virtual void Update()
    {
        float delta = Time.deltaTime;
        rotation += velocity * delta;
        distance = Mathf.Clamp(distance + distanceVelocity * delta, minDistance, Mathf.Max(minDistance, maxDistance));
        yPos += upDownVelocity * delta;
        transform.rotation = Quaternion.Euler(0f, rotation, 0f);
    }
}

// Shows what a camera renders in a UI image.
public class UnitEditorRenderer : MonoBehaviour
{
    public RawImage output;
}

// The sounds a UI element plays when pointed at and clicked.
public class UISounds : MonoBehaviour
{
    public bool forceSound;
    public string EnterRef = "";
    public string ClickRef = "";
}

// Looks up the text of localisation keys.
public static class Localizer
{
    private static readonly Dictionary<string, string> s_phrases = new Dictionary<string, string>();

    // The text for the key, or the key itself when there is none.
    public static string GetSinglePhrase(string key)
    {
        if (key == null) return null;
        return s_phrases.TryGetValue(key, out string phrase) ? phrase : key;
    }
}

// Stand-in for the game's settings handler, setting entries and settings-menu buttons (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

// One entry of the settings menu: its kind, choices and the chosen value.
[Serializable]
public class SettingsInstance
{
    public enum SettingsType
    {
        Options,
    }

    public SettingsType settingsType;
    public string[] options = Array.Empty<string>();
    public int defaultValue;
    public int currentValue;
    public string m_settingsKey = "";
    public string settingName = "";
    public string toolTip = "";

    // Raised with the new value whenever the value is changed through ChangeValue.
    public event Action<int> OnValueChanged;

    public void ChangeValue(int value)
    {
        currentValue = value;
        OnValueChanged?.Invoke(value);
    }
}

// Holds every setting, grouped by menu page, and a lookup by key built by Init.
public class GlobalSettingsHandler : MonoBehaviour
{
    [SerializeField] SettingsInstance[] m_gameplaySettings = Array.Empty<SettingsInstance>();
    [SerializeField] SettingsInstance[] m_videoSettings = Array.Empty<SettingsInstance>();
    [SerializeField] SettingsInstance[] m_audioSettings = Array.Empty<SettingsInstance>();
    [SerializeField] SettingsInstance[] m_controlSettings = Array.Empty<SettingsInstance>();
    Dictionary<string, SettingsInstance> m_settingsDict = new Dictionary<string, SettingsInstance>();

    public SettingsInstance[] GameplaySettings
    {
        get => m_gameplaySettings;
        set => m_gameplaySettings = value ?? Array.Empty<SettingsInstance>();
    }

    // Rebuilds the key lookup from the pages; with resetValues every setting goes back to its default.
    public void Init(bool resetValues)
    {
        m_settingsDict = new Dictionary<string, SettingsInstance>();
        foreach (SettingsInstance[] page in new[] { m_gameplaySettings, m_videoSettings, m_audioSettings, m_controlSettings })
        {
            foreach (SettingsInstance setting in page ?? Array.Empty<SettingsInstance>())
            {
                if (setting == null || string.IsNullOrEmpty(setting.m_settingsKey)) continue;
                if (resetValues) setting.currentValue = setting.defaultValue;
                m_settingsDict[setting.m_settingsKey] = setting;
            }
        }
    }

    public SettingsInstance GetSettingsInstance(string key) =>
        key != null && m_settingsDict != null && m_settingsDict.TryGetValue(key, out SettingsInstance setting) ? setting : null;
}

// A settings-menu control bound to one setting.
public class MenuSettingsButton : MonoBehaviour
{
    public SettingsInstance settingsInstance;

    public void Init(SettingsInstance setting) => settingsInstance = setting;

    public void UpdateValue(int value) => settingsInstance?.ChangeValue(value);
}

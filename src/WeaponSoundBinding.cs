/*
 * Reads and replaces the AudioPathData in a component's soundPathData field, building a new
 * instance for every change since pitch and volume go through its constructor. Field lookups are
 * cached per component type, including types that lack the field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TFBGames;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;

internal static class WeaponSoundBinding
{
    internal const float MinimumPitch = 0.1f;
    internal const float MaximumPitch = 3.0f;
    internal const float MinimumVolume = 0.0f;
    internal const float MaximumVolume = 10.0f;
    private static readonly Dictionary<Type, FieldInfo> Fields = new Dictionary<Type, FieldInfo>();

    private static FieldInfo Field(Component owner)
    {
        var type = owner.GetType();
        FieldInfo field;
        if (!Fields.TryGetValue(type, out field))
            Fields[type] = field = AccessTools.Field(type, "soundPathData");
        // A field of another type is cached but reported as absent, so every accessor treats that
        // owner as unsupported.
        return field?.FieldType == typeof(AudioPathData) ? field : null;
    }

    internal static bool Supported(Component owner) { return Field(owner) != null; }

    /// <summary>
    /// An unsupported owner or an empty field reads as pitch 1; Volume does the same.
    /// </summary>
    internal static float Pitch(Component owner)
    {
        return Field(owner)?.GetValue(owner) is AudioPathData data ? data.EffectPitch : 1.0f;
    }

    internal static void SetPitch(Component owner, float pitch)
    {
        // Example: 0.05 or 3.5 is ignored and 3.0 is kept; nothing is written when the field holds
        // no data.
        if (!FormationMember.Finite(pitch) || pitch < MinimumPitch || pitch > MaximumPitch) return;
        var field = Field(owner);
        var data = field?.GetValue(owner) as AudioPathData;
        if (data != null)
            field.SetValue(owner, new AudioPathData(data.Category, data.Effect, pitch, data.EffectVolume));
    }

    internal static float Volume(Component owner)
    {
        return Field(owner)?.GetValue(owner) is AudioPathData data ? data.EffectVolume : 1.0f;
    }

    internal static void SetVolume(Component owner, float volume)
    {
        // Volume outside 0 to 10, or not finite, is ignored.
        if (!FormationMember.Finite(volume) || volume < MinimumVolume || volume > MaximumVolume) return;
        var field = Field(owner);
        var data = field?.GetValue(owner) as AudioPathData;
        if (data != null)
            field.SetValue(owner, new AudioPathData(data.Category, data.Effect, data.EffectPitch, volume));
    }

    /// <summary>
    /// The current pitch and volume are captured before write stores the new sound, then the field
    /// is read again and rebuilt with them. An empty sound clears the field, and a path
    /// WeaponSoundNames rejects changes nothing.
    /// </summary>
    internal static void SetSound(Component owner, Action<string> write, string sound)
    {
        if (!string.IsNullOrEmpty(sound) && !WeaponSoundNames.ValidPath(sound)) return;
        var field = Field(owner);
        var previous = field?.GetValue(owner) as AudioPathData;
        var pitch = previous != null ? previous.EffectPitch : 1.0f;
        var volume = previous != null ? previous.EffectVolume : 1.0f;
        write(sound);
        if (string.IsNullOrEmpty(sound)) { field?.SetValue(owner, null); return; }
        if (field?.GetValue(owner) is AudioPathData data)
            field.SetValue(owner, new AudioPathData(data.Category, data.Effect, pitch, volume));
    }
}

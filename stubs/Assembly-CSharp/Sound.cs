// Stand-in for the game's sound bank, sound player and sound components (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using UnityEngine;

namespace TFBGames
{
    // Which sound to play ("Category/Effect") and how.
    [Serializable]
    public class AudioPathData
    {
        [SerializeField] string m_category;
        [SerializeField] string m_effect;
        [SerializeField] float m_effectPitch;
        [SerializeField] float m_effectVolume;

        public AudioPathData(string category, string effect, float pitch = 1f, float volume = 1f)
        {
            m_category = category;
            m_effect = effect;
            m_effectPitch = pitch;
            m_effectVolume = volume;
        }

        public string Category => m_category;
        public string Effect => m_effect;
        public float EffectPitch => m_effectPitch;
        public float EffectVolume => m_effectVolume;

        // "Category/Effect" as an AudioPathData; null for an empty or slash-less path.
        public static AudioPathData FromPath(string path, float pitch = 1f, float volume = 1f)
        {
            int slash = string.IsNullOrEmpty(path) ? -1 : path.IndexOf('/');
            return slash < 0 ? null : new AudioPathData(path.Substring(0, slash), path.Substring(slash + 1), pitch, volume);
        }
    }
}

// Every sound of the game, grouped into named categories.
public class SoundBank : ScriptableObject
{
    public SoundBankCategory[] Categories = Array.Empty<SoundBankCategory>();
}

[Serializable]
public class SoundBankCategory
{
    public string categoryName = "";
    public SoundEffectInstance[] soundEffects = Array.Empty<SoundEffectInstance>();
}

// One sound of the bank: its name and its variations' clips.
[Serializable]
public class SoundEffectInstance
{
    public string soundRef = "";
    public SoundEffectVariations[] clipTypes = Array.Empty<SoundEffectVariations>();
}

[Serializable]
public class SoundEffectVariations
{
    // The audio clips (any loaded asset; nothing is played here).
    public UnityEngine.Object[] clips = Array.Empty<UnityEngine.Object>();
}

// Plays sounds from its bank; nothing is heard here.
public class SoundPlayer
{
    public SoundBank soundBank;
}

// Plays one sound of the bank, optionally when it wakes.
public class PlaySoundEffect : MonoBehaviour
{
    [SerializeField] string soundRef = "";
    [SerializeField] TFBGames.AudioPathData soundPathData;
    public bool PlayOnAwake = true;

    // Writing the path also points soundPathData at it, keeping its pitch and volume.
    public string SoundRef
    {
        get => soundRef;
        set
        {
            soundRef = value ?? "";
            soundPathData = TFBGames.AudioPathData.FromPath(soundRef, soundPathData?.EffectPitch ?? 1f, soundPathData?.EffectVolume ?? 1f);
        }
    }
}

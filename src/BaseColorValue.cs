/*
 * Serializable per-key color entry holding red, blue and a team flag, with a field-by-field copy
 * used when settings are cloned.
 */
using System;

namespace Tabs.PersistentHealth.Mod;

[Serializable]
public sealed class BaseColorValue
{
    public string key;
    public int red;
    public int blue;
    public bool team;

    internal BaseColorValue Clone() => new()
    {
        key = key,
        red = red,
        blue = blue,
        team = team
    };
}

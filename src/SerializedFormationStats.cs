/*
 * Serializable record of field names, float values and a version, default 1.
 */
using System;

namespace Tabs.PersistentHealth.Mod;

[Serializable]
public sealed class SerializedFormationStats
{
    public string[] fields;
    public float[] values;
    public int version = 1;
}

/*
 * Component on cloned effect objects that, each time it is enabled, rebuilds base settings from
 * its parallel key and number arrays and applies them through a runtime state against the recorded
 * original asset.
 */
using System.Linq;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal sealed class UnitBaseEffectValues : MonoBehaviour
{
    public string[] keys;
    public float[] numbers;
    public GameObject original;

    private void OnEnable()
    {
        if (original == null || keys is null || numbers?.Length != keys.Length) return;
        var settings = new UnitBaseSettings
        {
            values = keys.Select((key, index) => new WeaponSettingValue { key = key, number = numbers[index] })
                .ToList()
        };
        (GetComponent<UnitBaseRuntimeState>() ?? gameObject.AddComponent<UnitBaseRuntimeState>())
            .Apply(settings, original);
    }
}

/*
 * Holds the settings of a spawner ability, converts them to and from weapon slot values, and turns
 * them into spawn counts during battle. Clone clamps every field, and FromSlot, ToSlot, CopyFrom,
 * ApplyMultipliers and SpawnerSchedule each work on such a clamped clone. ToSlot writes prefixed
 * keys only where a value differs from its default, and FromSlot reads the same defaults back for
 * missing keys. SpawnerSchedule counts down the first delay, the wave interval and the in-wave
 * interval, and trims waves by the alive and total caps. SpawnerBlueprintLease and
 * SpawnerSummonRecipe share one blueprint through a reference count.
 */
using System;
using System.Globalization;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod {
    internal sealed class SpawnerAbilitySettings {
        internal const float DefaultInterval=5f;
        internal const float MinimumInterval=0.25f;
        internal const float MaximumInterval=60f;
        /// <summary>
        /// Every key this class writes into a slot starts with this prefix.
        /// </summary>
        internal const string Prefix="a:spawner/";
        internal const string UnitKey=Prefix+"unit";

        internal DatabaseID UnitId;
        internal float Interval=DefaultInterval;
        internal float FirstSpawnDelay=DefaultInterval;
        internal float MultiUnitInterval,Facing;
        internal int UnitsPerWave=1,MaxAlive,MaxTotal;
        internal SpawnerSpawnLevel SpawnLevel;
        internal float SpawnDistance,SpawnSpread;
        internal float HealthMultiplier=1f,DamageMultiplier=1f,SpeedMultiplier=1f,SizeMultiplier=1f;
        internal SpawnerSpawnEffect SpawnEffect;
        internal float EffectScale=1f,EffectDuration=2f,EffectSpeed=1f,EffectHeight;
        /// <summary>
        /// A zero m_ID counts as no unit chosen.
        /// </summary>
        internal bool HasSelectedUnit=>UnitId.m_ID!=0;
        /// <summary>
        /// MemberwiseClone copies every field, then each value is clamped to its range; NaN or
        /// infinity falls back to the field's default, so a FirstSpawnDelay of 7200 becomes 3600
        /// and a NaN Interval becomes 5.
        /// </summary>
        internal SpawnerAbilitySettings Clone(){
            var c=(SpawnerAbilitySettings)MemberwiseClone();
            c.Interval=NormalizeInterval(Interval);
            c.FirstSpawnDelay=Clamp(FirstSpawnDelay,0f,3600f,DefaultInterval);
            c.MultiUnitInterval=Clamp(MultiUnitInterval,0f,SpawnerAbilitySettings.MaximumInterval,0f);
            // Counts are clamped directly: zero units per wave becomes 1, and a negative MaxAlive
            // or MaxTotal becomes 0, which SpawnerSchedule treats as no cap.
            c.UnitsPerWave=Math.Max(1,Math.Min(50,UnitsPerWave));
            c.MaxAlive=Math.Max(0,Math.Min(500,MaxAlive));
            c.MaxTotal=Math.Max(0,Math.Min(10000,MaxTotal));
            // Any level other than Head, including out-of-range enum values, maps to Base.
            c.SpawnLevel=SpawnLevel==SpawnerSpawnLevel.Head ? SpawnerSpawnLevel.Head : SpawnerSpawnLevel.Base;
            c.SpawnDistance=Clamp(SpawnDistance,0f,100f,0f);
            c.SpawnSpread=Clamp(SpawnSpread,0f,50f,0f);
            c.Facing=Clamp(Facing,-180f,180f,0f);
            c.HealthMultiplier=Clamp(HealthMultiplier,.01f,100f,1f);
            c.DamageMultiplier=Clamp(DamageMultiplier,.01f,100f,1f);
            c.SpeedMultiplier=Clamp(SpeedMultiplier,0f,100f,1f);
            c.SizeMultiplier=Clamp(SizeMultiplier,.01f,100f,1f);
            c.SpawnEffect=SpawnerEffectOptions.Normalize((int)SpawnEffect);
            c.EffectScale=Clamp(EffectScale,.1f,10f,1f);
            c.EffectDuration=Clamp(EffectDuration,.1f,30f,2f);
            c.EffectSpeed=Clamp(EffectSpeed,.1f,5f,1f);
            c.EffectHeight=Clamp(EffectHeight,-10f,10f,0f);
            return c;
        }
        /// <summary>
        /// Compares the raw fields rather than a clamped clone.
        /// </summary>
        internal bool HasMultipliers=>HealthMultiplier!=1f || DamageMultiplier!=1f || SpeedMultiplier!=1f || SizeMultiplier!=1f;

        /// <summary>
        /// Copies clamped values from a clone of other into this instance field by field, so
        /// holders of this object see the change; a null other leaves it as is.
        /// </summary>
        internal void CopyFrom(SpawnerAbilitySettings other){
            if(other==null)return;
            var c=other.Clone();
            UnitId=c.UnitId;Interval=c.Interval;FirstSpawnDelay=c.FirstSpawnDelay;MultiUnitInterval=c.
                MultiUnitInterval;UnitsPerWave=c.UnitsPerWave;MaxAlive=c.MaxAlive;MaxTotal=c.MaxTotal;SpawnLevel=c.SpawnLevel;
                SpawnDistance=c.SpawnDistance;SpawnSpread=c.SpawnSpread;Facing=c.Facing;
                HealthMultiplier=c.HealthMultiplier;DamageMultiplier=c.DamageMultiplier;SpeedMultiplier=c.SpeedMultiplier;SizeMultiplier=c.SizeMultiplier;
SpawnEffect=c.SpawnEffect;EffectScale=c.EffectScale;EffectDuration=c.EffectDuration;EffectSpeed=c.EffectSpeed;EffectHeight=c.EffectHeight;}

        internal static float NormalizeInterval(float value){
            return Clamp(value,MinimumInterval,MaximumInterval,DefaultInterval);
        }
        private static float Clamp(float value,float min,float max,float fallback){
            // Example: Clamp(0.1, 0.25, 60, 5) returns 0.25, and Clamp(infinity, 0.25, 60, 5)
            // returns the fallback 5.
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(min,Math.Min(max,value));
        }

        /// <summary>
        /// Joins the mod ID and ID in invariant culture with a colon, so mod 3 and ID 42 become
        /// 3:42.
        /// </summary>
        internal static string EncodeUnit(DatabaseID id){
            return id.m_ID==0 ? "" : id.m_modID.ToString(CultureInfo.InvariantCulture) + ":" +
                                    id.m_ID.ToString(
                                        CultureInfo
                                            .InvariantCulture);
        }
        /// <summary>
        /// Needs exactly two integer parts; null text, text without a colon, extra colons or
        /// non-numbers all yield the default ID.
        /// </summary>
        internal static DatabaseID DecodeUnit(string value){
            var parts=value?.Split(':');
            return parts!=null && parts.Length==2 && int.TryParse(parts[0],NumberStyles.Integer,CultureInfo.InvariantCulture,out var mod) &&
                   int.TryParse(parts[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out var id) ? new DatabaseID(mod,id) : default;
        }

        /// <summary>
        /// The unit key marks a slot as holding spawner values, since ToSlot always writes it even
        /// when every other value is a default.
        /// </summary>
        internal static bool HasRecipe(WeaponSlotSettings slot){
            return slot?.values?.Any(value=>value?.key==UnitKey) == true;
        }
        internal static SpawnerAbilitySettings FromSlot(WeaponSlotSettings slot,SpawnerAbilitySettings legacy=null){
            // Slots without the unit key give a clone of the legacy settings, or fresh defaults
            // when none are passed.
            if(!HasRecipe(slot))return legacy?.Clone() ?? new SpawnerAbilitySettings();
            var values=slot.Clone().values;
            // A missing key returns the same default that ToSlot leaves out, so omitted values
            // come back unchanged.
            float Number(string key,float original)=>
values.FirstOrDefault(value=>value.key==Prefix+key)?.number ?? original;
            // Counts are rounded before clamping, so a stored count of 2.6 gives three units per
            // wave, and only a stored level of exactly 1 gives Head; the final Clone clamps
            // everything read.
            return new SpawnerAbilitySettings{UnitId=DecodeUnit(values.FirstOrDefault(value=>value.key==UnitKey)?.text),Interval=Number("interval",DefaultInterval),FirstSpawnDelay=Number("firstDelay",DefaultInterval),MultiUnitInterval=Number("unitInterval",0f),UnitsPerWave=(int)Math.Round(Number("count",1f)),
                MaxAlive=(int)Math.Round(Number("aliveLimit",0f)),MaxTotal=(int)Math.Round(Number("totalLimit",0f)),
                SpawnLevel=Number("level",0f)==(float)SpawnerSpawnLevel.Head ? SpawnerSpawnLevel.Head : SpawnerSpawnLevel.Base,
                SpawnDistance=Number("distance",0f),SpawnSpread=Number("spread",0f),Facing=Number("facing",0f),
                HealthMultiplier=Number("health",1f),DamageMultiplier=Number("damage",1f),SpeedMultiplier=Number("speed",1f),SizeMultiplier=Number("size",1f),
                SpawnEffect=SpawnerEffectOptions.Normalize(Number("effect",0f)),EffectScale=Number("effectSize",1f),EffectDuration=Number("effectDuration",2f),EffectSpeed=Number("effectSpeed",1f),EffectHeight=Number("effectHeight",0f)}.Clone();
        }
        internal WeaponSlotSettings ToSlot(DatabaseID abilityId){
            var value=Clone();var slot=new WeaponSlotSettings{weaponMod=abilityId.m_modID,weaponId=abilityId.m_ID};
            // Stores a value only when it differs from its default; these defaults match the ones
            // FromSlot falls back to.
            void Number(string key,float candidate,float original){if(candidate!=original)slot.values.Add(new WeaponSettingValue{key=Prefix+key,number=candidate});}
            // Written even when no unit is chosen, so HasRecipe still recognises the slot.
            slot.values.Add(new WeaponSettingValue{key=UnitKey,text=EncodeUnit(value.UnitId)});
            Number("interval",value.Interval,DefaultInterval);
            Number("firstDelay",value.FirstSpawnDelay,DefaultInterval);
            Number("unitInterval",value.MultiUnitInterval,0f);
            Number("count",value.UnitsPerWave,1f);Number("aliveLimit",value.MaxAlive,0f);Number("totalLimit",value.MaxTotal,0f);Number("level",(int)value.SpawnLevel,0f);
            Number("distance",value.SpawnDistance,0f);Number("spread",value.SpawnSpread,0f);Number("facing",value.Facing,0f);
            Number("health",value.HealthMultiplier,1f);Number("damage",value.DamageMultiplier,1f);Number("speed",value.SpeedMultiplier,1f);Number("size",value.SizeMultiplier,1f);
Number("effect",(int)value.SpawnEffect,0f);
            Number("effectSize",value.EffectScale,1f);Number("effectDuration",value.EffectDuration,2f);Number("effectSpeed",value.EffectSpeed,1f);Number("effectHeight",value.EffectHeight,0f);
            return slot;
        }
        internal void ApplyMultipliers(UnitBlueprint unit){
            // Multiplies the blueprint's stats in place by clamped factors, so applying it twice
            // to one blueprint compounds them.
            var value=Clone();unit.health*=value.HealthMultiplier;unit.damageMultiplier*=value.DamageMultiplier;unit.movementSpeedMuiltiplier*=value.SpeedMultiplier;unit.sizeMultiplier*=value.SizeMultiplier;
        }
    }

    /// <summary>
    /// Timer that tells its caller how many units to spawn on each call, using its own clamped copy
    /// of the settings.
    /// </summary>
    internal sealed class SpawnerSchedule {
        private readonly SpawnerAbilitySettings _settings;
        private float _remaining,_unitRemaining;
        private int _pending;
        private bool _inBattle;
        internal int TotalSpawned{get;private set;}
        internal SpawnerSchedule(SpawnerAbilitySettings settings){
            _settings=settings.Clone();_remaining=_settings.FirstSpawnDelay;
        }
        /// <summary>
        /// Returns how many units to spawn now. Outside battle it resets every timer and the total;
        /// a call that is not authoritative returns 0 and changes nothing; a non-positive or
        /// non-finite delta leaves the timers as they are but still lets due spawns through.
        /// </summary>
        internal int Advance(bool inBattle,bool authoritative,float delta,int living){
            if(!inBattle){_inBattle=false;_remaining=_settings.FirstSpawnDelay;_unitRemaining=0f;_pending=0;TotalSpawned=0;return 0;}
            if(!authoritative)return 0;
            // Entering battle restarts the first delay, so the countdown begins when the battle
            // does.
            if(!_inBattle){_inBattle=true;_remaining=_settings.FirstSpawnDelay;}
            bool validStep=!float.IsNaN(delta) && !float.IsInfinity(delta) &&
                           delta>0f;
            if(validStep){_remaining-=delta;_unitRemaining-=delta;}
            // Grouped waves release one unit per call, MultiUnitInterval apart; otherwise a wave
            // returns all its allowed units at once.
            bool grouped=_settings.UnitsPerWave>1 && _settings.MultiUnitInterval>0f;
            if(grouped && _unitRemaining>0f)return 0;
            // When the caps no longer allow a pending unit, the rest of the wave is dropped and a
            // full Interval starts.
            if(_pending>0){if(Allowed(1,living)==0){_pending=0;_unitRemaining=0f;_remaining=_settings.Interval;return 0;}_pending--;_unitRemaining=_settings.MultiUnitInterval;return 1;}
            if(_remaining>0f)return 0;
            _remaining=_settings.Interval;
            int first=Allowed(_settings.UnitsPerWave,living);
            if(!grouped || first==0)return first;
            // Example: 3 per wave, 0.5 s apart, no caps: this call returns 1 with two pending, and
            // the next two half-second steps return 1 each; with MaxAlive 4 and 3 living, Allowed
            // gives 1 and nothing is pending.
            _pending=first-1;_unitRemaining=_settings.MultiUnitInterval;return 1;
        }
        /// <summary>
        /// Trims the count to what both caps leave: with MaxTotal 10 and 9 recorded, a wave of 3
        /// yields 1; a cap of zero adds no limit.
        /// </summary>
        private int Allowed(int count,int living){
            if(_settings.MaxAlive>0)count=Math.Min(count,_settings.MaxAlive-Math.Max(0,living));
            if(_settings.MaxTotal>0)count=Math.Min(count,_settings.MaxTotal-TotalSpawned);
            return Math.Max(0,count);
        }
        /// <summary>
        /// TotalSpawned grows only here, so the total cap counts only spawns recorded through this
        /// call; it stops at int.MaxValue.
        /// </summary>
        internal void RecordSpawn(){
            if(TotalSpawned<int.MaxValue)TotalSpawned++;
        }
    }

    /// <summary>
    /// Starts with one reference for its creator; the blueprint is destroyed when Release brings
    /// the count to zero, and later Release calls do nothing.
    /// </summary>
    internal sealed class SpawnerBlueprintLease {
        private UnitBlueprint _blueprint;
        private int _references=1;
        internal SpawnerBlueprintLease(UnitBlueprint blueprint){_blueprint=blueprint;}
        internal void Retain(){_references++;}
        internal void Release(){
            if(_references>0 && --_references==0){
                if(_blueprint!=null)UnityEngine.Object.Destroy(_blueprint);
                _blueprint=null;
            }
        }
    }

    internal sealed class SpawnerSummonRecipe : MonoBehaviour {
        private SpawnerBlueprintLease _recipe;
        /// <summary>
        /// Each bound component adds a reference that its OnDestroy gives back, so the blueprint is
        /// destroyed only after every holder, the creator included, has released it.
        /// </summary>
        internal void Bind(SpawnerBlueprintLease recipe){_recipe=recipe;recipe.Retain();}
        private void OnDestroy(){_recipe?.Release();_recipe=null;}
    }

    internal static class SpawnerEffectOptions {
        // Index values are a stable save format.
        internal static readonly string[] Labels={
            "OFF","FIRE","WITCH POOF","VAMPIRE POOF","DARK TRANSFORMATION",
            "TIME TRANSFORMATION","ICE STORM","HOLY SMITE"
        };
        /// <summary>
        /// Matches Labels by index; the null entry for OFF means no effect prefab.
        /// </summary>
        internal static readonly string[] PrefabNames={
            null,"E_FireEffect","E_WitchPoof","E_Vamppoof",
            "E_DarkKingTransformPoof","E_TimeNinjaTransformPoof",
            "E_IceStorm","E_MagicMissileSmite"
        };
        /// <summary>
        /// Accepts only whole numbers within the label range: 3 gives VampirePoof, while 2.5, -1 or
        /// 8 give Off.
        /// </summary>
        internal static SpawnerSpawnEffect Normalize(float value){
            return float.IsNaN(value) || float.IsInfinity(value) || value<0f ||
                   value>=Labels.Length || value!=Math.Truncate(value)
                       ? SpawnerSpawnEffect.Off
                       : (SpawnerSpawnEffect)(int)value;
        }
        internal static string PrefabFor(SpawnerSpawnEffect effect){
            // Normalizing first keeps an out-of-range enum value from indexing past the array; Off
            // yields a null prefab name.
            return PrefabNames[(int)Normalize((int)effect)];
        }
    }

    /// <summary>The visual played on a summoned unit; the order is the one of the editor's list.</summary>
    internal enum SpawnerSpawnEffect {
        Off=0,None=Off,Fire=1,WitchPoof=2,VampirePoof=3,
        DarkTransformation=4,TimeTransformation=5,IceStorm=6,HolySmite=7
    }

    /// <summary>Where a summon appears: on the ground (older saves: campaign) or at head height (sandbox).</summary>
    internal enum SpawnerSpawnLevel {
        Base=0,Campaign=Base,Head=1,Sandbox=Head
    }
}

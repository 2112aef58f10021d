/*
 * Loads a duplicate of an existing unit's defaults into the unit editor, and replaces the editor
 * icon with a portrait rendered from the unit's own sprite. UnitDefaultsSelection routes every
 * load through CanOpen and Allows, so Apply refuses during a test or inside a sub-unit editor
 * unless RiderUnitEditor.Active returns true. UnitEditorPortrait runs as a late postfix on
 * UnitEditorManager.LoadIcon, turns the blueprint's sprite into a standalone texture and passes it
 * to SetNewIcon. Rendered textures are cached per sprite in a weak table, so later loads of the
 * same sprite reuse one texture while that sprite lives.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitDefaultsSelection
    {
        /// <summary>
        /// Both fields are resolved once by reflection; if UnitEditorManager has no field by that
        /// name, this is null and every later GetValue or SetValue throws.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SubUnit =AccessTools.Field(typeof(UnitEditorManager),"isSubUnitTo");
        private static readonly System.Reflection.FieldInfo Loaded =AccessTools.Field(typeof(UnitEditorManager),"loadedUnit");
        internal static bool CanOpen(UnitEditorManager manager)
        {
            // Refused while a test runs; otherwise isSubUnitTo must be empty, checked both with ==
            // and by reference, unless RiderUnitEditor.Active(manager) returns true.
            return manager != null &&!UnitEditorManager.isTestingUnit&& (SubUnit.GetValue(manager) as UnitBlueprint== null ||UnityEngine.Object.ReferenceEquals(SubUnit.GetValue(manager)as UnitBlueprint, null)||RiderUnitEditor.Active(manager));
        }
        internal static bool Allows(UnitEditorManager manager, UnitBlueprint source)
        {
            // Adds checks on the source: it needs an Entity and a UnitBase, and
            // RiderUnitEditor.AllowsDefaults decides last; a null source returns false instead of
            // throwing.
            return CanOpen(manager)&&source?.Entity != null&&source.UnitBase!=null&&RiderUnitEditor.AllowsDefaults(manager,source);
        }
        internal static void Apply(UnitEditorManager manager, UnitBlueprint source, string name)
        {
            if (!Allows(manager,source))
            {
                throw new InvalidOperationException(
                    "This unit cannot be used in the current editor or rider attachment.");
            }
            // Every edit below goes to the object returned by UnitDefaultsData.Duplicate, not to
            // source.
            var data = UnitDefaultsData.Duplicate(source);
            // A null, empty or whitespace-only name keeps the duplicated entity's name.
            if (!string.IsNullOrWhiteSpace(name))
            {
                data.Entity.Name=name;
            }
            // When the rider editor accepts the defaults, it has loaded them itself, so the
            // manager's LoadUnit is not also called.
            if (RiderUnitEditor.LoadDefaults(manager,data))
            {
                return;
            }
            manager.LoadUnit(data);
            // Runs after LoadUnit, so anything LoadUnit stored in loadedUnit is cleared.
            Loaded.SetValue(manager,null);
        }
    }
    internal static class UnitEditorPortrait
    {
        /// <summary>
        /// Weak keys mean an entry lives no longer than its sprite.
        /// </summary>
        private static readonly
            System.Runtime.CompilerServices.ConditionalWeakTable<
                UnityEngine.Sprite,Portrait>
                Cache=new();
        private sealed class Portrait
        {
            internal UnityEngine.Texture2D Texture;
        }
        internal static void Load(UnitEditorManager manager,
            UnitBlueprint blueprint)
        {
            if (manager==null||blueprint?.Entity==null)
            {
                return;
            }
            // Any rendering failure is logged as a warning and swallowed, so LoadIcon's caller
            // still finishes and the icon LoadIcon set stays.
            try
            {
                var sprite=blueprint.Entity.SpriteIcon;
                if (sprite!=null)
                {
                    manager.SetNewIcon(Texture(sprite));
                }
            }
            catch (Exception error)
            {
                BetterTracingPlugin.LogPluginWarning(
                    "Could not prepare the original unit portrait: "
                    +error.Message);
            }
        }
        internal static UnityEngine.Texture2D Texture(
            UnityEngine.Sprite sprite)
        {
            // A cached texture destroyed elsewhere compares equal to null under Unity's object
            // equality, so it is rendered again.
            if (Cache.TryGetValue(sprite,out var cached)
                &&cached.Texture!=null)
            {
                return cached.Texture;
            }
            var source=sprite.texture;
            var bounds=sprite.rect;
            // Fast path: an unpacked sprite covering its whole readable texture, with no separate
            // alpha texture and an 8-bit uncompressed format, returns the source texture itself,
            // which is neither rendered nor cached.
            if (!sprite.packed&&bounds.x==0f&&bounds.y==0f
                &&bounds.width==source.width
                &&bounds.height==source.height
                &&source.isReadable
                &&sprite.associatedAlphaSplitTexture==null
                &&(source.format
                    ==UnityEngine.TextureFormat.RGBA32
                    ||source.format
                        ==UnityEngine.TextureFormat.ARGB32
                    ||source.format==UnityEngine.TextureFormat.RGB24))
            {
                return source;
            }
            // The target is the sprite rect rounded to whole pixels and at least 1, e.g. a 0.4 by
            // 63.6 rect gives 1 by 64.
            var width=Math.Max(1,Mathf.RoundToInt(bounds.width));
            var height=Math.Max(1,Mathf.RoundToInt(bounds.height));
            var shader=UnityEngine.Shader.Find("Sprites/Default");
            if (shader==null)
            {
                throw new InvalidOperationException(
                    "The native sprite shader is unavailable.");
            }
            // The render target and sRGB write flag are saved here and restored in finally, even
            // when rendering throws.
            var active=UnityEngine.RenderTexture.active;
            var sRGB=UnityEngine.GL.sRGBWrite;
            var matrixPushed=false;
            UnityEngine.RenderTexture target=null;
            UnityEngine.Material material=null;
            UnityEngine.Mesh mesh=null;
            UnityEngine.Texture2D result=null;
            UnityEngine.Color[] colors;
            try
            {
                var vertices=sprite.vertices;
                var positions=new UnityEngine.Vector3[vertices.Length];
                var colors32=
                    new UnityEngine.Color32[vertices.Length];
                for (int index=0; index<positions.Length;index++)
                {
                    // Scaling by pixelsPerUnit and adding the pivot turns sprite vertices into
                    // pixel coordinates in the rect, e.g. (-0.5,-0.5) at 100 pixels per unit with
                    // pivot (50,50) lands at (0,0).
                    var local=vertices[index]*sprite.pixelsPerUnit
                        +sprite.pivot;
                    positions[index]= new(local.x,local.y,0f);
                    colors32[index]= new(255,255,255,255);
                }
                // Sprite.triangles returns ushort indices, so each one is widened into the int
                // array the Mesh takes.
                var sourceTriangles=sprite.triangles;
                var triangles=new int[sourceTriangles.Length];
                for (int index=0; index<triangles.Length;index++)
                {
                    triangles[index]=sourceTriangles[index];
                }
                mesh=new()
                {
                    vertices=positions,
                    uv=sprite.uv,
                    triangles=triangles,
                    colors32=colors32
                };
                material=new(shader);
                material.SetTexture("_MainTex",source);
                material.SetColor("_Color",UnityEngine.Color.white);
                material.SetColor("_RendererColor",
                    UnityEngine.Color.white);
                material.SetVector("_Flip",new(1f,1f,1f,1f));
                var alpha=sprite.associatedAlphaSplitTexture;
                // A separate alpha texture is bound and the external-alpha keyword enabled, so
                // transparency is sampled from it.
                if (alpha!=null)
                {
                    material.SetTexture("_AlphaTex",alpha);
                    material.SetFloat("_EnableExternalAlpha",1f);
                    material.EnableKeyword("ETC1_EXTERNAL_ALPHA");
                }
                // A linear target with sRGB writes off keeps the shader's output values
                // unconverted; clearing to transparent leaves uncovered pixels at alpha 0.
                target=UnityEngine.RenderTexture.GetTemporary(width,height,0,
                    UnityEngine.RenderTextureFormat.ARGB32,
                    UnityEngine.RenderTextureReadWrite.Linear);
                UnityEngine.RenderTexture.active=target;
                UnityEngine.GL.sRGBWrite=false;
                UnityEngine.GL.Clear(true,true,
                    UnityEngine.Color.clear);
                UnityEngine.GL.PushMatrix();
                matrixPushed=true;
                // With the pixel matrix one unit is one target pixel, matching the pixel-space
                // vertices built above.
                UnityEngine.GL.LoadPixelMatrix(0f,width,0f,height);
                if (!material.SetPass(0))
                {
                    throw new InvalidOperationException(
                        "The native sprite pass is unavailable.");
                }
                UnityEngine.Graphics.DrawMeshNow(mesh,
                    UnityEngine.Matrix4x4.identity);
                result=new(width,height,
                    UnityEngine.TextureFormat.RGBA32,false)
                {
                    name="BetterTracingPortrait",wrapMode
                        =UnityEngine.TextureWrapMode.Clamp,filterMode
                        =source.filterMode
                };
                result.ReadPixels(new(0f,0f,width,height),0,0,false);
                var linear=UnityEngine.QualitySettings.activeColorSpace
                    ==UnityEngine.ColorSpace.Linear;
                colors=result.GetPixels();
                for (int index=0; index<colors.Length; index++)
                {
                    var pixel=colors[index];
                    // Zero alpha becomes fully clear, which also avoids dividing by zero below.
                    if (pixel.a<=0f)
                    {
                        colors[index]=UnityEngine.Color.clear;
                        continue;
                    }
                    // Dividing by alpha reverses premultiplied colour, e.g. r 0.25 at alpha 0.5
                    // becomes 0.5; Clamp01 caps overshoot at 1.
                    pixel.r=Mathf.Clamp01(pixel.r/pixel.a);
                    pixel.g=Mathf.Clamp01(pixel.g/pixel.a);
                    pixel.b=Mathf.Clamp01(pixel.b/pixel.a);
                    // In a linear-colour-space project the values are converted to gamma before
                    // storing.
                    colors[index]=linear?pixel.gamma:pixel;
                }
                result.SetPixels(colors);
                result.Apply(false,false);
                // ConditionalWeakTable.Add throws on an existing key, so a stale entry whose
                // texture was destroyed is removed first.
                Cache.Remove(sprite);
                Cache.Add(sprite, new()
                {
                    Texture=result
                });
                var output=result;
                // Clearing result hands the texture to the caller; finally destroys result only
                // when an exception left it half built.
                result=null;
                return output;
            }
            finally
            {
                // Cleanup undoes only the steps that ran: the pop needs the earlier push, and the
                // temporary target, material and mesh are released on success or failure.
                if (matrixPushed)
                {
                    UnityEngine.GL.PopMatrix();
                }
                UnityEngine.GL.sRGBWrite=sRGB;
                UnityEngine.RenderTexture.active=active;
                if (target!=null)
                {
                    UnityEngine.RenderTexture.ReleaseTemporary(target);
                }
                if (material!=null)
                {
                    UnityEngine.Object.Destroy(material);
                }
                if (mesh!=null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
                if (result!=null)
                {
                    UnityEngine.Object.Destroy(result);
                }
            }
        }
    }
    [HarmonyPatch(typeof(UnitEditorManager),"LoadIcon")]
    internal static class UnitEditorPortraitLoadPatch
    {
        /// <summary>
        /// Priority.Last places this postfix after higher-priority LoadIcon postfixes, so the
        /// rendered portrait is set late.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(UnitEditorManager __instance,UnitBlueprint blueprint)
        {
            UnitEditorPortrait.Load(__instance,blueprint);
        }
    }
}

/*
 * Builds a readable Texture2D from a unit's sprite icon and installs it as the editor's icon via
 * SetNewIcon. Texture first returns a cached texture for the sprite. Failing that, it returns the
 * sprite's own texture when that texture already matches the sprite exactly. Otherwise it renders
 * the sprite mesh with the Sprites/Default shader into a temporary render target and reads it
 * back. The read-back colour is then converted from premultiplied to straight form. Graphics state
 * changed during rendering is restored in a finally block, and Load catches any exception, so a
 * failed portrait leaves the editor's icon unchanged.
 */
using System;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitEditorPortrait
    {
        /// <summary>
        /// ConditionalWeakTable needs a reference-type value, so the texture is wrapped.
        /// </summary>
        private sealed class Portrait { internal Texture2D Texture; }
        /// <summary>
        /// Keyed weakly by sprite, so an entry does not keep its sprite alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Sprite, Portrait> Cache=new System.Runtime.CompilerServices.ConditionalWeakTable<Sprite,Portrait>();
        internal static void Load(Landfall.TABS.UnitEditor.UnitEditorManager manager,Landfall.TABS.UnitBlueprint blueprint)
        {
            if (manager==null || blueprint?.Entity==null) return;
            // Errors, including a missing shader or pass, become a warning instead of breaking
            // icon loading.
            try { Sprite sprite=blueprint.Entity.SpriteIcon; if (sprite!=null) manager.SetNewIcon(Texture(sprite)); } catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not prepare the original unit portrait: "+error.Message); }
        }
        internal static Texture2D Texture(Sprite sprite)
        {
            // A cached texture that has since been destroyed compares equal to null in Unity, so
            // it is rebuilt.
            Portrait cached; if (Cache.TryGetValue(sprite,out cached) && cached.Texture!=null) return cached.Texture;
            Texture2D source=sprite.texture; Rect rect=sprite.rect;
            // Shortcut only when the sprite covers its whole texture unpacked, the texture is
            // readable, it has no split alpha, and it is one of these three uncompressed formats.
            if (!sprite.packed && rect.x==0 && rect.y==0 && rect.width==source.width && rect.height==source.height && source.isReadable && sprite.associatedAlphaSplitTexture==null && (source.format==TextureFormat.ARGB32 || source.format==TextureFormat.RGBA32 || source.format==TextureFormat.RGB24)) return source;
            // Rounded to whole pixels with a floor of 1. For example, a 127.6 by 0.3 rect gives
            // 128 by 1.
            int width=Mathf.Max(1,Mathf.RoundToInt(rect.width)), height=Mathf.Max(1,Mathf.RoundToInt(rect.height));
            Shader shader=Shader.Find("Sprites/Default"); if (shader==null) throw new InvalidOperationException("The native sprite shader is unavailable.");
            // The previous active target and sRGB write flag are saved here and restored in
            // finally.
            RenderTexture old=RenderTexture.active, target=null; bool oldWrite=GL.sRGBWrite, matrixPushed=false; Material material=null; Mesh mesh=null; Texture2D texture=null;
            try
            {
                // The native sprite shader uses the sprite's display pivot as its local
                // origin. Reproduce that transform exactly; do not manufacture padding.
                Vector2[] points=sprite.vertices; Vector3[] vertices=new Vector3[points.Length]; Color32[] colours=new Color32[points.Length];
                // Converts units around the pivot into pixel coordinates inside the rect. With
                // point (-0.5,-0.5), 100 pixels per unit and pivot (50,50), the vertex lands at
                // (0,0).
                for (int i=0;i<vertices.Length;i++) { Vector2 point=points[i]*sprite.pixelsPerUnit+sprite.pivot; vertices[i]=new Vector3(point.x,point.y,0f); colours[i]=new Color32(255,255,255,255); }
                ushort[] inputTriangles=sprite.triangles; int[] triangles=new int[inputTriangles.Length];
                // Mesh.triangles takes int indices, while Sprite.triangles gives ushort.
                for (int i=0;i<triangles.Length;i++) triangles[i]=inputTriangles[i];
                mesh=new Mesh { vertices=vertices, uv=sprite.uv, triangles=triangles, colors32=colours };
                // White tint and unit flip leave the sprite's own colours and orientation
                // unchanged.
                material=new Material(shader); material.SetTexture("_MainTex",source); material.SetColor("_Color",Color.white); material.SetColor("_RendererColor",Color.white); material.SetVector("_Flip",new Vector4(1,1,1,1));
                Texture2D alpha=sprite.associatedAlphaSplitTexture;
                if (alpha!=null) { material.SetTexture("_AlphaTex",alpha); material.SetFloat("_EnableExternalAlpha",1); material.EnableKeyword("ETC1_EXTERNAL_ALPHA"); }
                // Linear read-write avoids an sRGB conversion when the shader writes to the
                // target.
                target=RenderTexture.GetTemporary(width,height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Linear);
                // The pixel matrix maps 0..width and 0..height onto the target, matching the
                // vertex coordinates above.
                RenderTexture.active=target; GL.sRGBWrite=false; GL.Clear(true,true,Color.clear); GL.PushMatrix(); matrixPushed=true; GL.LoadPixelMatrix(0,width,0,height);
                if (!material.SetPass(0)) throw new InvalidOperationException("The native sprite pass is unavailable.");
                Graphics.DrawMeshNow(mesh,Matrix4x4.identity);
                // Held in texture until success, so finally destroys it if ReadPixels or later
                // steps throw.
                Texture2D output=new Texture2D(width,height,TextureFormat.RGBA32,false){name="BetterTracingPortrait"}; output.wrapMode=TextureWrapMode.Clamp; output.filterMode=source.filterMode; texture=output;
                output.ReadPixels(new Rect(0,0,width,height),0,0,false);
                bool linear=QualitySettings.activeColorSpace==ColorSpace.Linear; Color[] pixels=output.GetPixels();
                // Divides colour by alpha to undo premultiplication. For example, (0.25,0.1,0,0.5)
                // becomes (0.5,0.2,0,0.5). In linear colour space the result is then converted to
                // gamma, and fully transparent pixels become clear.
                for (int i=0;i<pixels.Length;i++) { Color colour=pixels[i]; if (colour.a<=0f) pixels[i]=Color.clear; else { colour.r=Mathf.Clamp01(colour.r/colour.a); colour.g=Mathf.Clamp01(colour.g/colour.a); colour.b=Mathf.Clamp01(colour.b/colour.a); pixels[i]=linear?colour.gamma:colour; } }
                // Remove precedes Add because Add throws on an existing key, such as a stale
                // destroyed entry. Clearing texture keeps finally from destroying the returned
                // output.
                output.SetPixels(pixels); output.Apply(false,false); Cache.Remove(sprite); Cache.Add(sprite,new Portrait{Texture=output}); texture=null; return output;
            }
            finally
            {
                // Popped only if the push was reached, keeping the GL matrix stack balanced.
                if (matrixPushed) GL.PopMatrix();
                GL.sRGBWrite=oldWrite; RenderTexture.active=old; if (target!=null) RenderTexture.ReleaseTemporary(target);
                if (material!=null) UnityEngine.Object.Destroy(material); if (mesh!=null) UnityEngine.Object.Destroy(mesh); if (texture!=null) UnityEngine.Object.Destroy(texture);
            }
        }
    }
}

/*
 * Adds a "Choose PNG" button beside the Unit Creator's picture button so a PNG file can be used as
 * the unit portrait. A Harmony postfix on the photo page's Setup installs the component, which
 * clones the photo button, strips its listeners and lays it out and fades it in step with the
 * original in LateUpdate. Clicking starts an asynchronous file picker, and Update polls it each
 * frame. A chosen file is checked, decoded and fitted into a 512×512 texture, then handed to the
 * manager, which leaves photo mode. While the picker is open, and for one frame after it closes, a
 * prefix skips the photo page's own Update.
 */
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Tabs.PersistentHealth.Mod
{
    internal sealed class UnitPortraitImport : MonoBehaviour
    {
        /// <summary>
        /// Read by reflection on every visibility check; if the field is not found, the page counts
        /// as hidden because the null result falls back to false.
        /// </summary>
        private static readonly FieldInfo Visible=AccessTools.Field(typeof(UnitEditorPhotoUI),"isVisable");
        private UnitEditorPhotoUI _page;
        private UnitEditorManager _manager;
        private Button _photo;
        private Button _choose;
        private RectTransform _carrier;
        private TMP_Text _notice;
        private Graphic[] _originalGraphics;
        private Graphic[] _copiedGraphics;
        private Graphic _icon, _photoLabel;
        private PortraitFileRequest _request;
        private string _directory;
        private bool _busy, _hovered;
        /// <summary>
        /// _createdFrame keeps the button hidden on the frame it was built; _resumeFrame is the
        /// last frame on which photo input stays blocked after the picker closes.
        /// </summary>
        private int _createdFrame,_resumeFrame;
        private float _noticeUntil;
        /// <summary>
        /// Read by the Update prefix below: while this is true the photo page's Update does not
        /// run.
        /// </summary>
        internal bool BlocksPhotoInput=>_busy||Time.frameCount<=_resumeFrame;
        internal static void Install(UnitEditorPhotoUI page,UnitEditorManager manager)
        {
            if(page==null||manager==null)return;
            var existing=page.GetComponent<UnitPortraitImport>();
            // Setup can run again on the same page, so an existing component is reused: any open
            // picker is dropped and only the manager reference is refreshed.
            if(existing!=null){existing.CancelPicker();existing._manager=manager;return;}
            // The picture button is found by its serialized click listener, a persistent call to
            // TakePhoto on this manager, not by its name or position in the hierarchy.
            var photo=page.GetComponentsInChildren<Button>(true).FirstOrDefault(button=>Enumerable.Range(0,button.onClick.GetPersistentEventCount()).Any(index=>button.onClick.GetPersistentMethodName(index)=="TakePhoto"&&button.onClick.GetPersistentTarget(index)==manager));
            if(photo==null)
            {
                BetterTracingPlugin.LogPluginWarning("Could not find the Unit Creator picture button.");
                return;
            }
            var import=page.gameObject.AddComponent<UnitPortraitImport>();
            import._page=page;import._manager=manager;import._photo=photo;import.CreateButton();
        }
        private void CreateButton()
        {
            // The carrier is created inactive, and LateUpdate decides each frame whether to show
            // it.
            _carrier=FormationUI.Rect("BetterTracingPortraitFile",_photo.transform.parent);
            _carrier.gameObject.SetActive(false);
            var clone=Instantiate(_photo.gameObject,_carrier,false);
            clone.name="Choose PNG";_choose=clone.GetComponent<Button>();
            // Replacing the event drops the listeners copied from the photo button, so clicking
            // the clone only opens the file picker.
            _choose.onClick=new Button.ButtonClickedEvent();_choose.onClick.AddListener(ChooseFile);
            // Destroy takes effect at the end of the frame, so each copied animation is disabled
            // first and cannot run in the meantime.
            foreach(var animation in clone.GetComponents<CodeAnimation>()){animation.enabled=false;Destroy(animation);}
            var rect=(RectTransform)clone.transform;FormationUI.Stretch(rect);rect.pivot=Vector2.one*.5f;
            rect.localScale=Vector3.one;rect.localRotation=Quaternion.identity;
            _originalGraphics=_photo.GetComponentsInChildren<Graphic>(true);
            // Both arrays are gathered before the icon graphic is added below, so they pair up
            // index by index with the same hierarchy order for alpha copying in LateUpdate.
            _copiedGraphics=clone.GetComponentsInChildren<Graphic>(true);
            foreach(var label in clone.GetComponentsInChildren<TMP_Text>(true))label.gameObject.SetActive(false);
            var fileIcon=FormationUI.Rect("File icon",clone.transform);fileIcon.anchorMin=fileIcon.anchorMax=Vector2.one*.5f;
            fileIcon.sizeDelta=new Vector2(28f,32f);
            _icon=fileIcon.gameObject.AddComponent<PortraitFileIcon>();_icon.raycastTarget=false;
            // The alpha of the photo button's last text label later drives the file icon's alpha.
            _photoLabel=_photo.GetComponentsInChildren<TMP_Text>(true).LastOrDefault();
            clone.AddComponent<PortraitImportHint>().Owner=this;
            var ui=new FormationUI(_photoLabel as TMP_Text,_photo.GetComponent<Image>()?.sprite,_photo.GetComponent<UISounds>());
            _notice=ui.Text("PNG hint",_carrier.parent,"Choose PNG",16,TextAlignmentOptions.Center);
            _notice.enableWordWrapping=true;_notice.gameObject.SetActive(false);
            _createdFrame=Time.frameCount;
        }
        private void LateUpdate()
        {
            // If the carrier or photo button has been destroyed, any picker is cancelled and no
            // layout is attempted.
            if(_carrier==null||_photo==null)
            {
                CancelPicker();
                return;
            }
            var visible=!UnitEditorManager.isTestingUnit
                &&(bool)(Visible?.GetValue(_page)??false)
                &&_photo.gameObject.activeInHierarchy&&Time.frameCount>_createdFrame;
            // Hiding the page, for example when testing a unit, abandons an open picker.
            if(!visible&&_request!=null)CancelPicker();
            _carrier.gameObject.SetActive(visible);
            var photo=(RectTransform)_photo.transform;
            var size=photo.rect.height;
            _carrier.anchorMin=photo.anchorMin;_carrier.anchorMax=photo.anchorMax;
            _carrier.pivot=photo.pivot;_carrier.sizeDelta=new Vector2(size,size);
            // The carrier's right edge lands 12 units left of the photo button's left edge: with
            // width 200, height 50, pivot.x 0.5 and scale 1, the offset is (100+25)+12=137, so the
            // 25-wide half of the square ends at 112. The 12-unit gap is not scaled.
            _carrier.anchoredPosition=photo.anchoredPosition-Vector2.right*((photo.rect.width*photo.pivot.x+size*(1-photo.pivot.x))*Mathf.Abs(photo.localScale.x)+12f);
            _carrier.localScale=photo.localScale;_carrier.localRotation=photo.localRotation;
            // Only alpha is copied, so the clone fades with the original while keeping its own
            // colours; Math.Min guards against arrays of different lengths.
            for(var index=0;index<Math.Min(_originalGraphics.Length,_copiedGraphics.Length);index++)
            {
                var color=_copiedGraphics[index].color;
                color.a=_originalGraphics[index].color.a;_copiedGraphics[index].color=color;
            }
            // With no label found, the icon stays fully opaque.
            _icon.color=new Color(1,1,1,_photoLabel!=null?_photoLabel.color.a:1);
            _notice.rectTransform.anchorMin=photo.anchorMin;_notice.rectTransform.anchorMax=photo.anchorMax;
            _notice.rectTransform.pivot=new Vector2(.5f,0);
            _notice.rectTransform.sizeDelta=new Vector2(470,42);
            // The notice sits 16 units above the top of a photo-button-sized square, with its
            // bottom edge pivoted there.
            _notice.rectTransform.anchoredPosition=photo.anchoredPosition+Vector2.up*(size+16f);
            // The notice shows while the button is hovered or selected, or until a notice timeout
            // set by ShowNotice runs out.
            _notice.gameObject.SetActive(visible&&(_hovered||Time.unscaledTime<_noticeUntil));
        }
        private void ChooseFile()
        {
            // Ignored while a picker is already open or a unit is being tested.
            if(_busy||_manager==null||UnitEditorManager.isTestingUnit)return;
            if(Application.platform!=RuntimePlatform.WindowsPlayer)
            {
                ShowNotice("PNG file selection is available on Windows.");return;
            }
            // The button stays non-interactable until Update receives the picker's result or
            // CancelPicker runs.
            _busy=true;_choose.interactable=false;ShowNotice("Choose a PNG image…");
            // _directory is the folder of the last file that loaded, or null before the first one.
            _request=PortraitFilePicker.Begin(_directory);
        }
        private void Update()
        {
            var pending=_request;
            // The picker completes on its own schedule; its result is polled once per frame and
            // taken only once.
            if(pending==null||!pending.TryTakeResult(out var choice))return;
            _request=null;pending.Dispose();
            // Photo input stays blocked through the next frame, so the page's Update does not
            // resume on the same frame the picker closes.
            _busy=false;_resumeFrame=Time.frameCount+1;_choose.interactable=true;
            // A result that arrives after the page was hidden or testing began is discarded.
            if(_manager==null||!(bool)(Visible?.GetValue(_page)??false)||UnitEditorManager.isTestingUnit)return;
            if(!string.IsNullOrEmpty(choice.Error))
            {
                ShowNotice(choice.Error);BetterTracingPlugin.LogPluginWarning("Portrait picker: "+(choice.Detail??choice.Error));return;
            }
            // An empty path with no error means the picker was dismissed, so the hint text is
            // restored and no notice is shown.
            if(string.IsNullOrEmpty(choice.Path)){_noticeUntil=0;_notice.text="Choose PNG";return;}
            Texture2D portrait=null;
            try
            {
                portrait=PortraitPng.Load(choice.Path);
                // Once the manager has taken the texture, the local is cleared so the catch block
                // does not destroy a texture the manager now holds.
                _manager.SetNewIcon(portrait);portrait=null;
                // Only a file that loaded sets the starting folder for the next picker.
                _directory=Path.GetDirectoryName(choice.Path);
                _manager.ExitPhotoMode();_hovered=false;_noticeUntil=0;
            }
            catch(Exception exception)
            {
                if(portrait!=null)Destroy(portrait);
                // InvalidDataException messages come from PortraitPng and are meant for the
                // player; any other exception gets a generic message, and only its type name is
                // logged.
                ShowNotice(exception is InvalidDataException?exception.Message:"Could not read this PNG. Choose another image.");
                BetterTracingPlugin.LogPluginWarning("Portrait import: "+exception.GetType().Name);
            }
        }
        /// <summary>
        /// Notices stay up for seven seconds of unscaled time, so they still time out while the
        /// game is paused.
        /// </summary>
        private void ShowNotice(string text){_notice.text=text;_noticeUntil=Time.unscaledTime+7;}
        internal void Hover(bool active)
        {
            _hovered=active;
            // A timed notice that is still showing is not overwritten by the hover hint.
            if(active&&Time.unscaledTime>=_noticeUntil)_notice.text="Choose PNG";
        }
        private void CancelPicker()
        {
            var pending=_request;
            _request=null;
            pending?.Dispose();
            // The one-frame input block is set only if a picker was actually open.
            if(_busy)_resumeFrame=Time.frameCount+1;
            _busy=false;
            if(_choose!=null)_choose.interactable=true;
        }
        private void OnDisable(){CancelPicker();}
        private void OnDestroy()
        {
            CancelPicker();
            // The carrier and notice are separate objects created by CreateButton, so they are
            // destroyed here explicitly.
            if(_carrier!=null)Destroy(_carrier.gameObject);
            if(_notice!=null)Destroy(_notice.gameObject);
        }
    }
    /// <summary>
    /// Placed on the cloned button so that pointer hover and keyboard or controller selection both
    /// show the hint.
    /// </summary>
    internal sealed class PortraitImportHint:MonoBehaviour,IPointerEnterHandler,IPointerExitHandler,
        ISelectHandler,IDeselectHandler
    {
        internal UnitPortraitImport Owner;
        public void OnPointerEnter(PointerEventData data)=>Owner.Hover(true);
        public void OnPointerExit(PointerEventData data)=>Owner.Hover(false);
        public void OnSelect(BaseEventData data)=>Owner.Hover(true);
        public void OnDeselect(BaseEventData data)=>Owner.Hover(false);
    }
    /// <summary>
    /// Draws a small page-with-folded-corner outline from thin quads instead of a sprite, coloured
    /// by the graphic's color, which LateUpdate sets.
    /// </summary>
    internal sealed class PortraitFileIcon:MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            // Outline corners clockwise from bottom left, with the top right corner cut off; the
            // two lines after the loop draw the fold and the lines after those draw two text
            // marks.
            var points=new[]{new Vector2(-10,-14),new Vector2(10,-14),new Vector2(10,7),new Vector2(3,14),new Vector2(-10,14)};
            for(var index=0;index<points.Length;index++)
                Line(mesh,points[index],points[(index+1)%points.Length]);
            Line(mesh,new Vector2(3,14),new Vector2(3,7));Line(mesh,new Vector2(3,7),new Vector2(10,7));
            Line(mesh,new Vector2(-6,0),new Vector2(6,0));Line(mesh,new Vector2(-6,-6),new Vector2(3,-6));
        }
        private void Line(VertexHelper mesh,Vector2 first,Vector2 second)
        {
            // side is a unit perpendicular, so each line is a quad two units thick centred on the
            // segment.
            var direction=(second-first).normalized;
            var side=new Vector2(-direction.y,direction.x);
            var start=mesh.currentVertCount;
            mesh.AddVert(first-side,color,Vector2.zero);mesh.AddVert(first+side,color,Vector2.zero);
            mesh.AddVert(second+side,color,Vector2.zero);mesh.AddVert(second-side,color,Vector2.zero);
            mesh.AddTriangle(start,start+1,start+2);mesh.AddTriangle(start,start+2,start+3);
        }
    }
    internal static class PortraitPng
    {
        private const int MaxBytes=32*1024*1024;
        internal static Texture2D Load(string path)
        {
            // Checks only the extension; the content is checked by Validate.
            if(!string.Equals(Path.GetExtension(path),".png",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Choose a PNG image.");
            byte[] bytes;
            using(var file=File.OpenRead(path))
            {
                // Files over 32 MiB are rejected before any bytes are read.
                if(file.Length>MaxBytes)throw new InvalidDataException("Choose a PNG smaller than 32 MB.");
                bytes=new byte[(int)file.Length];
                var offset=0;
                // Stream.Read may return fewer bytes than asked, so reading loops; a zero return
                // before the buffer is full means the file ended early.
                while(offset<bytes.Length)
                {
                    var read=file.Read(bytes,offset,bytes.Length-offset);
                    if(read==0)throw new InvalidDataException("This PNG could not be read completely.");
                    offset+=read;
                }
            }
            // Validate reads the dimensions from the header, so oversized images are rejected
            // before any pixels are decoded.
            Validate(bytes);
            // A 2×2 placeholder is resized by LoadImage to the decoded image's size.
            var source=new Texture2D(2,2,TextureFormat.RGBA32,false);
            Texture2D fitted=null;
            try
            {
                if(!ImageConversion.LoadImage(source,bytes))
                    throw new InvalidDataException("This PNG could not be opened. Choose another image.");
                source.wrapMode=TextureWrapMode.Clamp;
                // Fits the longer side to 512 and centres the image: a 1024×512 image gives ratio
                // 0.5, width 512, height 256, left 0, bottom 128. Pixels outside the image keep
                // the default Color, transparent black.
                var ratio=512f/Math.Max(source.width,source.height);
                var width=Math.Max(1,Mathf.RoundToInt(source.width*ratio));
                var height=Math.Max(1,Mathf.RoundToInt(source.height*ratio));
                var left=(512-width)/2;var bottom=(512-height)/2;
                var pixels=new Color[512*512];
                for(var y=0;y<height;y++)for(var x=0;x<width;x++)
                    pixels[(bottom+y)*512+left+x]=source.GetPixelBilinear((x+.5f)/width,(y+.5f)/height);
                fitted=new Texture2D(512,512,TextureFormat.RGBA32,false){name="Imported unit portrait"};
                fitted.SetPixels(pixels);fitted.Apply();
                return fitted;
            }
            catch
            {
                // fitted is assigned only after every step that can throw, so this cleanup never
                // runs on a returned texture.
                if(fitted!=null)UnityEngine.Object.Destroy(fitted);
                throw;
            }
            finally{UnityEngine.Object.Destroy(source);}
        }
        internal static void Validate(byte[] bytes)
        {
            byte[] signature={137,80,78,71,13,10,26,10};
            // Requires at least 33 bytes, the fixed signature, and fixed bytes 8 to 15 before the
            // width and height fields are read.
            if(bytes==null||bytes.Length<33||!signature.SequenceEqual(bytes.Take(8))||
                bytes[8]!=0||bytes[9]!=0||bytes[10]!=0||bytes[11]!=13||bytes[12]!=73||
                bytes[13]!=72||bytes[14]!=68||bytes[15]!=82)
                throw new InvalidDataException("This file is not a valid PNG image.");
            var width=BigEndian(bytes,16);var height=BigEndian(bytes,20);
            // Limits are checked in 64-bit to avoid overflow: 8192×2048 is exactly 16 Mi pixels
            // and passes, while 8192×2049 is rejected.
            if(width==0||height==0||width>8192||height>8192||(long)width*height>16*1024*1024)
                throw new InvalidDataException("Choose a PNG up to 8192 pixels per side and 16 megapixels.");
        }
        private static uint BigEndian(byte[] data,int offset)
        {
            // Reads four bytes as a big-endian unsigned integer.
            return ((uint)data[offset]<<24)|((uint)data[offset+1]<<16)|((uint)data[offset+2]<<8)|data[offset+3];
        }
    }
    [HarmonyPatch(typeof(UnitEditorPhotoUI),"Setup")]
    internal static class PortraitImportSetupPatch
    {
        private static void Postfix(UnitEditorPhotoUI __instance,UnitEditorManager manager)
        {UnitPortraitImport.Install(__instance,manager);}
    }
    [HarmonyPatch(typeof(UnitEditorPhotoUI),"Update")]
    internal static class PortraitImportInputPatch
    {
        /// <summary>
        /// Returning false skips UnitEditorPhotoUI.Update while the picker is open or just closed;
        /// pages without the component run normally.
        /// </summary>
        private static bool Prefix(UnitEditorPhotoUI __instance)
        {
            var import=__instance.GetComponent<UnitPortraitImport>();
            return import==null||!import.BlocksPhotoInput;
        }
    }
}

/*
 * Shows an orbiting view of the owner's preview objects in a RawImage by borrowing the manager's
 * CameraSpinner and camera while the base editor is open. Init must run first. Begin saves eight
 * private spinner floats (read by reflection), the spinner position, the camera's local position
 * and its FOV, then points the image at the camera's render texture in place of the native output.
 * Two frames later, LateUpdate calls Frame, which fits the orbit distance to the visible meshes.
 * Drag and scroll then change rotation and distance, and End, also run from OnDisable and
 * OnDestroy, writes the saved values back.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    // Temporary swap to the game's native editor renderer. Rotation,
    // depth, vertical pan and distance animation are delegated to CameraSpinner
    // while the base editor is open and are restored on close.
    internal sealed class UnitBaseColorPreview : MonoBehaviour, IDragHandler, IScrollHandler
    {
        private UnitBaseEditor _owner;
        private RawImage _image, _nativeImage;
        private bool _nativeVisible;
        private CameraSpinner _spinner;
        private Camera _camera;
        private float[] _original;
        private Vector3 _focus, _cameraPosition;
        private float _fov;
        private bool _active;
        private int _fitFrame;

        private static readonly string[] Fields = { "rotation", "velocity", "distance", "distanceVelocity",
            "yPos", "upDownVelocity", "defaultYValue", "maxDistance" };
        /// <summary>
        /// The order matches Fields, so Get/Set index 0 is rotation, 1 velocity, 2 distance, 3
        /// distanceVelocity, 4 yPos, 5 upDownVelocity, 6 defaultYValue and 7 maxDistance; _original
        /// uses the same order.
        /// </summary>
        private static readonly FieldInfo[] CameraFields = Fields.Select(
            name => AccessTools.Field(typeof(CameraSpinner), name)).ToArray();

        internal void Init(UnitBaseEditor owner, RawImage image)
        {
            _owner = owner;
            _image = image;
        }

        private float Get(int field) { return (float)CameraFields[field].GetValue(_spinner); }
        private void Set(int field, float value) { CameraFields[field].SetValue(_spinner, value); }

        internal void Begin()
        {
            // The active guard keeps a second Begin from overwriting the snapshot with already
            // modified values.
            if (_active || _owner?.Manager == null) return;
            _spinner = _owner.Manager.m_CameraSpinner;
            _camera = _owner.Manager.m_Camera;
            if (_spinner == null || _camera == null) return;
            _original = CameraFields.Select(field => (float)field.GetValue(_spinner)).ToArray();
            _focus = _spinner.transform.position;
            _cameraPosition = _camera.transform.localPosition;
            _fov = _camera.fieldOfView;

            // The view starts 30 degrees past the saved rotation, and the three velocities are
            // zeroed so no leftover motion carries into the preview.
            Set(0, _original[0] + 30f);
            Set(1, 0f); Set(3, 0f); Set(5, 0f);
            _active = true;
            // LateUpdate calls Frame once the frame count reaches this value; 0 means no fit is
            // pending.
            _fitFrame = Time.frameCount + 2;

            // Copying material, color and uvRect lets our image draw the texture the way the
            // native output did; the native image is hidden and its prior enabled state is kept
            // for End.
            _nativeImage = _camera.GetComponent<UnitEditorRenderer>()?.output;
            if (_nativeImage != null)
            {
                _image.material = _nativeImage.material;
                _image.color = _nativeImage.color;
                _image.uvRect = _nativeImage.uvRect;
                _nativeVisible = _nativeImage.enabled;
                _nativeImage.enabled = false;
            }
            _image.texture = _camera.targetTexture;
        }

        internal void Frame()
        {
            if (!_active || _owner?.Manager == null) return;
            GameObject[] roots = _owner.PreviewObjects ?? Array.Empty<GameObject>();
            // Bounds are seeded from the first drawable renderer, because Encapsulate on a default
            // Bounds would also take in the world origin.
            Bounds bounds = new Bounds();
            bool drawable = false;
            foreach (GameObject root in roots)
            {
                if (root == null) continue;
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>()) {
                    if (!renderer.enabled) continue;
                    if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) {
                        if (!drawable) { bounds = renderer.bounds; drawable = true; }
                        else bounds.Encapsulate(renderer.bounds);
                    }
                }
            }
            // With no enabled mesh, or near-zero extents, the camera is left as it is.
            if (!drawable || bounds.extents.sqrMagnitude < 1e-5f) return;

            Quaternion cameraRotation = Quaternion.Euler(0f, Get(0), 0f);
            _spinner.transform.rotation = cameraRotation;
            // The inverse of spinner yaw times the camera's local rotation turns world offsets
            // into camera space.
            Quaternion cameraBasis = Quaternion.Inverse(cameraRotation * _camera.transform.localRotation);
            // This is the tangent of half the vertical FOV, with the angle floored at 0.05 rad to
            // avoid dividing by nearly zero.
            float halfHeight = Mathf.Tan(Mathf.Max(0.05f,
                _camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
            float distance = 0.85f;
            // For each of the eight corners of bounds padded by 8%, the camera needs
            // max(|x|,|y|)/halfHeight minus z to fit that corner; e.g. at 60° FOV halfHeight ≈
            // 0.577, so corner (1, 0.5, 0.2) needs ≈ 1.53. The floor is 0.85.
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2) {
                        Vector3 local = cameraBasis * Vector3.Scale(
                            bounds.extents * 1.08f, new Vector3(x, y, z));
                        distance = Mathf.Max(distance,
                            Mathf.Max(Mathf.Abs(local.x), Mathf.Abs(local.y)) / halfHeight - local.z);
                    }

            _spinner.transform.position = bounds.center;
            Set(2, distance); Set(3, 0f); Set(4, 0f); Set(5, 0f); Set(6, 0f);
            // maxDistance is raised to at least 1.6× the fit, so Zoom can pull back from it; a fit
            // of 2 allows 3.2.
            Set(7, Mathf.Max(_original[7], distance * 1.6f));
            _camera.transform.localPosition = new Vector3(0f, 0f, -distance);
        }

        internal void Rotate(float degrees)
        {
            if (!_active) return;
            // Setting velocity to zero makes a drag set the angle directly.
            Set(0, Get(0) + degrees); Set(1, 0f);
        }

        internal void Zoom(float factor)
        {
            if (!_active) return;
            // Distance is clamped between the 0.85 floor used by Frame and the current
            // maxDistance.
            Set(2, Mathf.Clamp(Get(2) * factor, 0.85f, Get(7)));
            Set(3, 0f);
        }

        public void OnDrag(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Left)
                Rotate(data.delta.x * 0.35f);
        }

        public void OnScroll(PointerEventData data)
        {
            if (Mathf.Abs(data.scrollDelta.y) <= 0.001f) return;
            // One notch up multiplies distance by 0.86 (14% closer); one notch down divides by it,
            // about 16% farther.
            Zoom(Mathf.Pow(0.86f, data.scrollDelta.y));
        }

        private void LateUpdate()
        {
            if (!_active || _camera == null) return;
            if (_image.texture != _camera.targetTexture) _image.texture = _camera.targetTexture;
            if (_fitFrame > 0 && Time.frameCount >= _fitFrame) { _fitFrame = 0; Frame(); }
        }

        internal void End()
        {
            // Without the guard, the OnDisable-then-OnDestroy pair would restore twice, and End
            // before Begin would read a null snapshot.
            if (!_active) return;
            _active = false;
            _fitFrame = 0;
            if (_spinner != null) {
                for (int i = 0; i < CameraFields.Length; i++)
                    CameraFields[i].SetValue(_spinner, _original[i]);
                _spinner.transform.position = _focus;
            }
            if (_camera != null) {
                _camera.transform.localPosition = _cameraPosition;
                _camera.fieldOfView = _fov;
            }
            if (_nativeImage != null) _nativeImage.enabled = _nativeVisible;
            if (_image != null) _image.texture = null;
        }

        private void OnDisable() { End(); }
        private void OnDestroy() { End(); }
    }
}

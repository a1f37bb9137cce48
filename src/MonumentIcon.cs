/*
 * Renders the build-menu icon of a monument piece: a copy of the core is set far below the world
 * with a camera in front of it, the camera renders once into a texture, and the pixels are read
 * back into a sprite. The copy, the camera and the render texture are destroyed afterwards; any
 * failure returns null, so the caller falls back to another icon.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PortalMonuments
{
    internal static class MonumentIcon
    {
        private const int Size = 128;
        // Far below the world, so the copy is seen by no other camera.
        private static readonly Vector3 Stage = new Vector3(0f, -5000f, 0f);

        /// <summary>A picture of the core as a sprite, or null when it can't be made.</summary>
        public static Sprite Render(GameObject core)
        {
            GameObject copy = null;
            GameObject cameraObject = null;
            RenderTexture target = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                // The copy gets no networked data, so it is not registered or tracked.
                ZNetView.m_forceDisableInit = true;
                try { copy = Object.Instantiate(core, Stage, Quaternion.identity); }
                finally { ZNetView.m_forceDisableInit = false; }

                cameraObject = new GameObject("PortalMonumentIconCamera");
                Camera camera = cameraObject.AddComponent<Camera>();
                camera.enabled = false;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.fieldOfView = 30f;
                // Looks down at the monument from the front, a little above it.
                cameraObject.transform.position = Stage + new Vector3(0f, 4f, -9f);
                cameraObject.transform.LookAt(Stage + new Vector3(0f, 0.5f, 0f));

                target = new RenderTexture(Size, Size, 24);
                camera.targetTexture = target;
                camera.Render();

                RenderTexture.active = target;
                Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
                texture.Apply();
                texture.name = core.name + "_icon";
                return Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Portal Monuments: icon render failed: {e.Message}");
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                if (target != null) Object.Destroy(target);
                if (cameraObject != null) Object.DestroyImmediate(cameraObject);
                if (copy != null) Object.DestroyImmediate(copy);
            }
        }
    }
}

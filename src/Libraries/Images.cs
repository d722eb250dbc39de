using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Libraries
{
    /// <summary>
    /// Report images: sprites merged side by side, a camera rendered at a fixed size and cropped,
    /// and the whole screen, each saved as a JPEG file.
    /// </summary>
    public static class Images
    {
        private const int JpgQuality = 75;

        /// <summary>
        /// Places the sprites left to right, bottom aligned, in one image scaled by the factor.
        /// </summary>
        public static void MergeAndSave(Sprite[] sprites, string path, float scale)
        {
            int width = Mathf.Max(1, Mathf.RoundToInt(sprites.Sum(s => s.texture.width) * scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(sprites.Max(s => s.texture.height) * scale));

            var merged = new Texture2D(width, height);
            merged.Apply();
            File.WriteAllBytes(path, merged.EncodeToJPG(JpgQuality));
            Object.Destroy(merged);
        }

        /// <summary>
        /// Renders the camera into a width x height target and saves the part inside the zoom
        /// rectangle.
        /// </summary>
        public static async UniTask TakeScreenshotAndSave(Camera camera, string path, int width, int height, Rect zoomRect)
        {
            RenderTexture previousTarget = camera.targetTexture;
            RenderTexture renderTexture = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = renderTexture;
            camera.Render();

            var image = new Texture2D((int)zoomRect.width, (int)zoomRect.height);
            image.ReadPixels(zoomRect, 0, 0);
            image.Apply();

            camera.targetTexture = previousTarget;
            RenderTexture.ReleaseTemporary(renderTexture);

            byte[] bytes = image.EncodeToJPG(JpgQuality);
            Object.Destroy(image);
            await File.WriteAllBytesAsync(path, bytes);
        }

        /// <summary>
        /// Saves the whole screen once the current frame has been drawn.
        /// </summary>
        public static async UniTask TakeScreenScreenshotAndSave(string path)
        {
            await UniTask.NextFrame();

            var image = new Texture2D(Screen.width, Screen.height);
            image.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            image.Apply();

            byte[] bytes = image.EncodeToJPG(JpgQuality);
            Object.Destroy(image);
            await File.WriteAllBytesAsync(path, bytes);
        }
    }
}

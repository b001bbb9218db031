/*
 * Copies a sprite's region of its atlas into a transparent 64-pixel square, scaled to keep its
 * aspect ratio and centered, then reads it back and returns PNG bytes, or null when the sprite or
 * texture is missing.
 */
using UnityEngine;

namespace ValheimPlayerCards
{
    /// <summary>Turns an item's icon sprite into a small PNG.</summary>
    internal static class IconRenderer
    {
        private const int Size = 64;

        public static byte[] Render(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) return null;

            Texture src = sprite.texture;
            Rect t = sprite.textureRect;
            // Texture coordinates are the sprite rect divided by the atlas size.
            Rect uv = new Rect(t.x / src.width, t.y / src.height, t.width / src.width, t.height / src.height);

            // Fit the icon's own aspect ratio inside the square, centered.
            float aspect = t.width / t.height;
            // Example: a 128×64 sprite has aspect 2, so it is drawn 64 wide and 32 high starting
            // at y = 16.
            Rect dst = aspect >= 1f
                ? new Rect(0, (Size - Size / aspect) / 2f, Size, Size / aspect)
                : new Rect((Size - Size * aspect) / 2f, 0, Size * aspect, Size);

            RenderTexture rt = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            Texture2D tex = null;
            try
            {
                RenderTexture.active = rt;
                GL.Clear(true, true, new Color(0, 0, 0, 0));
                GL.PushMatrix();
                // Pixel coordinates with y = 0 at the top, matching dst.
                GL.LoadPixelMatrix(0, Size, Size, 0);
                Graphics.DrawTexture(dst, src, uv, 0, 0, 0, 0);
                GL.PopMatrix();

                tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                // ReadPixels copies from the active render texture, so it must run before the
                // previous one is restored.
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                tex.Apply(false);
                return tex.EncodeToPNG();
            }
            finally
            {
                // Restores the previous target and frees both textures on every path.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (tex != null) Object.Destroy(tex);
            }
        }
    }
}

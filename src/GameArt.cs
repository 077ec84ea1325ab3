/*
 * Looks up the game's own sprites by name and turns them into standalone textures that can be
 * drawn outside the game's UI. Find builds a name table on its first call and nothing here
 * rebuilds it, so sprites loaded later are not found. Copy takes a sprite from that table and
 * checks that its UVs form a plain rectangle (UvRect, cached) and that its mesh fills its rect
 * (CoversRect). It then blits that atlas region into a temporary render texture and reads it back
 * into a new Texture2D, handing back the nine-slice border as well. Composite lays one such
 * texture over another of equal size on the CPU.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorseSense
{
    internal static class GameArt
    {
        /// <summary>
        /// Null until the first Find call fills it.
        /// </summary>
        private static Dictionary<string, Sprite> _sprites;

        // Sprites by name, collected once on first use; the first sprite seen for a name wins.
        internal static Sprite Find(string name)
        {
            if (_sprites == null)
            {
                _sprites = new Dictionary<string, Sprite>();
                foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (sprite != null && !_sprites.ContainsKey(sprite.name))
                        _sprites[sprite.name] = sprite;
            }

            // Unity's overloaded == treats a destroyed sprite as null, so a name whose sprite was
            // unloaded yields null rather than a dead object.
            return _sprites.TryGetValue(name, out Sprite value) && value != null ? value : null;
        }

        private static readonly Dictionary<Sprite, Rect> UvCache = new Dictionary<Sprite, Rect>();

        // UV rect cached by Sprite reference.
        internal static bool UvRect(Sprite sprite, out Rect uv)
        {
            uv = new Rect();
            if (sprite == null) return false;
            if (UvCache.TryGetValue(sprite, out uv)) return uv.width > 0f;
            bool ok = ComputeUvRect(sprite, out uv);
            // The clear happens before inserting, so the cache never exceeds 513 entries.
            if (UvCache.Count > 512) UvCache.Clear(); // bounded; generated sprites can come and go
            UvCache[sprite] = ok ? uv : default;
            return ok;
        }

        private static bool ComputeUvRect(Sprite sprite, out Rect uv)
        {
            uv = new Rect();
            if (sprite == null || sprite.texture == null) return false;
            // Rotated packing can't be undone by Blit's scale and offset, so such sprites are
            // refused.
            if (sprite.packed && sprite.packingRotation != SpritePackingRotation.None)
                return false;

            var uvs = sprite.uv; // raw packed UVs when packed, else == textureRect normalized
            if (uvs == null || uvs.Length == 0) return false;
            Vector2 lo = uvs[0], hi = uvs[0];
            foreach (var p in uvs) { lo = Vector2.Min(lo, p); hi = Vector2.Max(hi, p); }
            // The UV bounding box; UVs spanning (0.25,0.5) to (0.5,0.75) give x 0.25, y 0.5, width
            // and height 0.25.
            uv = Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
            return uv.width > 0f && uv.height > 0f;
        }

        // True when the sprite's mesh spans its whole rect, so the UV bounds map onto the full image.
        private static bool CoversRect(Sprite sprite)
        {
            var vertices = sprite.vertices; // mesh vertices, pivot-relative
            if (vertices == null || vertices.Length == 0) return false;
            Vector2 lo = vertices[0], hi = vertices[0];
            foreach (var p in vertices) { lo = Vector2.Min(lo, p); hi = Vector2.Max(hi, p); }
            // Vertices are in world units, so multiplying by pixelsPerUnit gives pixels: a
            // 0.64-unit span at 100 ppu is 64 px and matches a 64-px rect within the 1.5 px
            // tolerance. A mesh trimmed to the opaque area is smaller and fails, since its UV
            // bounds would be stretched over the full rect.
            Vector2 covered = (hi - lo) * sprite.pixelsPerUnit;
            return Mathf.Abs(covered.x - sprite.rect.width) <= 1.5f
                && Mathf.Abs(covered.y - sprite.rect.height) <= 1.5f;
        }

        // GPU blit rather than a CPU read of sprite.texture, which needn't be readable; the region
        // comes from the sprite's UVs.
        internal static Texture2D Copy(string name, out RectOffset border)
        {
            border = null;
            var sprite = Find(name);
            if (sprite == null || !UvRect(sprite, out Rect uv) || !CoversRect(sprite)) return null;
            int w = Mathf.RoundToInt(sprite.rect.width), h = Mathf.RoundToInt(sprite.rect.height);
            // ReadPixels reads from the active render texture, so the previous one is saved here
            // and restored in finally.
            var before = RenderTexture.active;
            var target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                // Scale and offset map the target's 0..1 range onto the sprite's UV rect within
                // the atlas.
                Graphics.Blit(sprite.texture, target, new Vector2(uv.width, uv.height), new Vector2(uv.x, uv.y));
                RenderTexture.active = target;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                copy.name = "NorseSense_" + name;
                copy.wrapMode = TextureWrapMode.Clamp;
                // Not saved with or unloaded by scenes; whoever receives the texture has to
                // destroy it.
                copy.hideFlags = HideFlags.HideAndDontSave;
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                copy.Apply();
                var spriteBorder = sprite.border; // Vector4 x/y/z/w = left/bottom/right/top
                // RectOffset takes left, right, top, bottom, hence the x, z, w, y order.
                border = new RectOffset(Mathf.RoundToInt(spriteBorder.x), Mathf.RoundToInt(spriteBorder.z), Mathf.RoundToInt(spriteBorder.w), Mathf.RoundToInt(spriteBorder.y));
                return copy;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Norse Sense] Couldn't copy UI sprite " + name + ": " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = before;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        internal static Texture2D Composite(Texture2D bottom, Texture2D top)
        {
            // Both inputs must be readable and the same size; otherwise no texture is made.
            if (bottom == null || top == null || bottom.width != top.width || bottom.height != top.height)
                return null;

            var bottomPixels = bottom.GetPixels();
            var topPixels = top.GetPixels();
            for (int i = 0; i < bottomPixels.Length; i++)
            {
                // Straight alpha, not premultiplied: the top colour is laid over the bottom by its own alpha.
                float t = topPixels[i].a;
                // A red opaque pixel under white at alpha 0.5 becomes (1, 0.5, 0.5) with alpha 1,
                // the larger of the two alphas.
                bottomPixels[i] = new Color(
                    Mathf.Lerp(bottomPixels[i].r, topPixels[i].r, t),
                    Mathf.Lerp(bottomPixels[i].g, topPixels[i].g, t),
                    Mathf.Lerp(bottomPixels[i].b, topPixels[i].b, t),
                    Mathf.Max(bottomPixels[i].a, t));
            }

            // A new texture, so neither input is changed.
            var copy = new Texture2D(bottom.width, bottom.height, TextureFormat.RGBA32, false, false);
            copy.wrapMode = TextureWrapMode.Clamp;
            copy.hideFlags = HideFlags.HideAndDontSave;
            copy.SetPixels(bottomPixels);
            copy.Apply();
            return copy;
        }
    }
}

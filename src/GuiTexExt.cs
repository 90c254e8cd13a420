/*
 * Paints a four-pixel texture (such as 2x2) in one solid color and returns it for chaining.
 */
using UnityEngine;
namespace TransmutationTable {
    internal static class GuiTexExt {
        public static Texture2D SetColor(this Texture2D t, Color c) {
            t.SetPixels(new Color[4] { c, c, c, c });
            // Uploads to the GPU without updating mipmaps, leaving the texture readable.
            t.Apply(false, false);
            return t;
        }
    }
}

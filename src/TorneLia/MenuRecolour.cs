/*
 * Makes recoloured textures at runtime from "tex~tint~state" names, as MenuData writes them for
 * cut items: a copy of the bundle texture tex whose pixels are multiplied by the tint (a hex
 * colour such as "C08070", or "-" for none) and then by the state's shade: "raw" and unknown
 * states keep the colour, "cooked" browns it, "burnt" darkens it almost to black. The source
 * texture is read through MenuVisuals.Tex, so it is loaded and warned about once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TorneLia
{
    internal static class MenuRecolour
    {
        private static readonly Dictionary<string, Color> Shades = new Dictionary<string, Color>
        {
            ["cooked"] = new Color(0.72f, 0.5f, 0.32f),
            ["burnt"] = new Color(0.18f, 0.14f, 0.12f),
        };

        /// <summary>The recoloured copy, or null when the source texture is missing.</summary>
        public static Texture2D Make(string name)
        {
            var p = name.Split('~');
            var src = MenuVisuals.Tex(p[0]);
            if (src == null) return null;
            var tint = Color.white;
            if (p.Length > 1 && p[1] != "-" && !ColorUtility.TryParseHtmlString("#" + p[1], out tint))
                MenuKit.Log.LogWarning($"{MenuKit.ModName}: bad tint in {name}");
            if (p.Length > 2 && Shades.TryGetValue(p[2], out var shade)) tint *= shade;
            var t = new Texture2D(src.width, src.height) { name = name };
            t.SetPixels(src.GetPixels().Select(c => c * tint).ToArray());
            t.Apply();
            return t;
        }
    }
}

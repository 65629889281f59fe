// Stand-in for the BetrValheim mod's loading screen, which cannot be had here: the two image
// slots, its image loader and a Build that reports what it would draw.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BetrValheim.UI
{
    public static class LoadingScreen
    {
        public static Sprite _backgroundSprite;
        public static Sprite _logoSprite;
        /// <summary>Set while the screen's images are not in place.</summary>
        public static bool _missing = true;

        /// <summary>
        /// Reads folder/name into a sprite named after that file; null when the file is absent or
        /// holds nothing, as no image can be made of it.
        /// </summary>
        public static Sprite Load(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            if (!File.Exists(path) || File.ReadAllBytes(path).Length == 0) return null;
            return new Sprite { name = path };
        }

        /// <summary>Reports the sprite in each slot. Not inlined, so the plug-in's patch holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Build(Hud hud)
        {
            Console.WriteLine("[BetrValheim] Loading screen: background=" + (_backgroundSprite?.name ?? "none") +
                ", logo=" + (_logoSprite?.name ?? "none") + ", missing=" + _missing);
        }
    }
}

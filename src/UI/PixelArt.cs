/*
 * Builds point-filtered textures and sprites on first use from text grids. Each character of a row
 * is one pixel looked up in a palette string, and characters missing from the palette become
 * transparent. Backpack and BackpackWhite cache one sprite each, while Icon caches one texture per
 * UiIcon value in Icons, which is sized from IconData and indexed in the same order. BuildTexture
 * does the palette parsing and pixel fill, and Build wraps its texture in a centered sprite. UV
 * turns a sprite's pixel rectangle into normalized texture coordinates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Backpack.UI
{
    /// <summary>
    /// Pixel-art sprites and icons built at runtime from character grids and palettes
    /// ("c:RRGGBB" entries separated by spaces; unknown characters are transparent).
    /// </summary>
    internal static class PixelArt
    {
        /// <summary>
        /// Palette for BackpackPixels; each entry is one character, a colon and six hex digits,
        /// with entries separated by single spaces.
        /// </summary>
        private const string BackpackPalette = "O:24140A S:4A2E1A s:7A4E2C B:B8743E k:E0A060 b:8A5226 F:A8432E f:D0674A e:7A2E20 G:FFD84A Y:FFF2A8 g:C8961C P:9A6034 p:C08048";

        /// <summary>
        /// Lazily built caches; Unity's null check also reports a destroyed sprite as null, so the
        /// getter builds it again.
        /// </summary>
        private static Sprite _backpack;
        private static Sprite _backpackWhite;

        public static Sprite Backpack
        {
            get
            {
                // Built on the first access and returned from the cache on later calls.
                if (_backpack == null)
                    return _backpack = Build(BackpackPixels, BackpackPalette, "Backpack_Icon");
                return _backpack;
            }
        }

        public static Sprite BackpackWhite
        {
            get
            {
                // Uses the same 32x32 layout with a single white entry, so any other character in
                // BackpackWhitePixels is transparent.
                if (_backpackWhite == null)
                    return _backpackWhite = Build(BackpackWhitePixels, "W:FFFFFF", "Backpack_WheelIcon");
                return _backpackWhite;
            }
        }

        public static Texture2D Icon(UiIcon icon)
        {
            // The enum value is the index into both IconData and Icons, so the UiIcon order must
            // match the IconData order; a value of 2 uses the third entry.
            int index = (int)icon;
            // Values outside the table fall back to Unity's shared white texture rather than
            // throwing.
            if (index < 0 || index >= Icons.Length) return Texture2D.whiteTexture;
            if (Icons[index] != null) return Icons[index];
            // IconData tuples store the palette first and the rows second, hence the swapped order
            // in this call.
            Icons[index] = BuildTexture(IconData[index].Item2, IconData[index].Item1, "Backpack_Icon_" + icon);
            return Icons[index];
        }

        public static Rect UV(Sprite sprite)
        {
            Rect rect = sprite.textureRect;
            Texture2D texture = sprite.texture;
            // Divides the sprite's pixel rectangle by the texture size; a sprite covering all of a
            // 32x32 texture gives (0, 0, 1, 1).
            return new Rect(rect.x / texture.width, rect.y / texture.height, rect.width / texture.width, rect.height / texture.height);
        }

        private static Dictionary<char, Color> ParsePalette(string spec)
        {
            Dictionary<char, Color> palette = new Dictionary<char, Color>();
            // Splitting on single spaces means doubled spaces yield empty entries, which the
            // length test below skips.
            foreach (string entry in spec.Split(' ', StringSplitOptions.None))
            {
                // Entries that are not exactly eight characters with a colon second are skipped
                // silently, and a later entry for the same character overwrites an earlier one.
                // Non-hex digits make Convert.ToInt32 throw.
                if (entry.Length == 8 && entry[1] == ':')
                {
                    int rgb = Convert.ToInt32(entry.Substring(2), 16);
                    // Unpacks the 24-bit value into byte channels scaled to 0..1 with full alpha;
                    // W:FFFFFF gives 0xFFFFFF, so each channel is 255/255 = 1, which is white.
                    palette[entry[0]] = new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, 1f);
                }
            }
            return palette;
        }

        private static Texture2D BuildTexture(string[] rows, string paletteSpec, string name)
        {
            Dictionary<char, Color> palette = ParsePalette(paletteSpec);
            int height = rows.Length;
            // Width comes from the first row, so the array must be non-empty and every row must
            // have the same length.
            int width = rows[0].Length;
            // No mipmaps and point filtering keep pixels sharp when scaled; HideAndDontSave keeps
            // the texture out of the hierarchy and scene saves and away from unloading of unused
            // assets.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
                name = name
            };
            Color[] pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                // A row of any other length throws, naming the texture, the row index and both
                // lengths.
                if (rows[y].Length != width)
                    throw new InvalidOperationException(string.Format("{0}: linha {1} tem {2} pixels (esperado {3}).", name, y, rows[y].Length, width));
                for (int x = 0; x < width; x++)
                {
                    // Rows are written top-down, but Unity textures start at the bottom-left, so
                    // row y goes to texture row height-1-y; in a 32x32 grid, row 0 starts at index
                    // 31*32 = 992.
                    pixels[(height - 1 - y) * width + x] = palette.TryGetValue(rows[y][x], out Color color) ? color : Color.clear;
                }
            }
            texture.SetPixels(pixels);
            // Uploads the pixels without generating mipmaps and keeps the texture readable.
            texture.Apply(false, false);
            return texture;
        }

        private static Sprite Build(string[] rows, string paletteSpec, string name)
        {
            Texture2D texture = BuildTexture(rows, paletteSpec, name);
            // Covers the whole texture with a centered pivot at 32 pixels per unit, so a 32x32
            // grid is one world unit across; FullRect uses a plain quad instead of a tight mesh.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 32f, 0u, SpriteMeshType.FullRect);
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// 32 rows of 32 characters drawn with BackpackPalette; '.' has no palette entry and stays
        /// transparent.
        /// </summary>
        private static readonly string[] BackpackPixels = new string[]
        {
            "................................",
            "................................",
            "............OOOOOOOO............",
            "...........OSssssssSO...........",
            "...........OSSOOOOSSO...........",
            "...........OSO....OSO...........",
            "........OOOOSOOOOOOSOOOO........",
            ".......OFfffSffffffSfffFO.......",
            "......OfFFFFFFFFFFFFFFFeeO......",
            "......OfFFFFFFFFFFFFFFFeeO......",
            "......OfFFFFFFFFFFFFFFFeeO......",
            "......OfFFFFFFSSSSFFFFFeeO......",
            "......OfFFFFFFSSSSFFFFFeeO......",
            "......OOOOFFFFSSSSFFFFOOOO......",
            "......OkBBOOOFSSSSFOOOBbbO......",
            "....OOOkBBBBBOSSSSOBBBBbbOOO....",
            "....OSOkBBBBOOOOOOOOBBBbbOSO....",
            "....OSOkBBBBOYYGGGgOBBBbbOSO....",
            "....OSOkBBBBOGOOOOgOBBBbbOSO....",
            "....OSOkBBBBOGgggggOBBBbbOSO....",
            "....OSOkBBBBOOOOOOOOBBBbbOSO....",
            "....OSOkBBBBBBSSSSBBBBBbbOSO....",
            "....OSOkBOOOOOOOOOOOOOObbOSO....",
            "....OSOkBOppppppppppppObbOSO....",
            "....OOOkBOOOOOOGGOOOOOObbOOO....",
            "......OkBOPPPPPPPPPPPPObbO......",
            "......OkBOPPPPPPPPPPPPObbO......",
            "......OkbOPPPPPPPPPPPPObbO......",
            "......ObbOOOOOOOOOOOOOObbO......",
            ".......ObbbbbbbbbbbbbbbbO.......",
            "........OOOOOOOOOOOOOOOO........",
            "................................"
        };

        /// <summary>
        /// Same 32x32 size for the single-color variant; only 'W' maps to a color.
        /// </summary>
        private static readonly string[] BackpackWhitePixels = new string[]
        {
            "................................",
            "................................",
            "............WWWWWWWW............",
            "...........WWWWWWWWWW...........",
            "...........WWW....WWW...........",
            "...........WW......WW...........",
            "........WWW.W......W.WWW........",
            ".......WWWWWWWWWWWWWWWWWW.......",
            "......WWWWWWWWWWWWWWWWWWWW......",
            "......WWWWWWWWWWWWWWWWWWWW......",
            "......WWWWWWWWWWWWWWWWWWWW......",
            "......WWWWWWWWWWWWWWWWWWWW......",
            "......WWWWWWWWWWWWWWWWWWWW......",
            "......W...WWWWWWWWWWWW...W......",
            "......WWWW...WWWWWW...WWWW......",
            "....WW.WWWWWW.WWWW.WWWWWW.WW....",
            "....WW.WWWWW........WWWWW.WW....",
            "....WW.WWWWW.WWWWWW.WWWWW.WW....",
            "....WW.WWWWW.W....W.WWWWW.WW....",
            "....WW.WWWWW.WWWWWW.WWWWW.WW....",
            "....WW.WWWWW........WWWWW.WW....",
            "....WW.WWWWWWWWWWWWWWWWWW.WW....",
            "....WW.WW..............WW.WW....",
            "....WW.WW.WWWWWWWWWWWW.WW.WW....",
            "....WW.WW......WW......WW.WW....",
            "......WWW.WWWWWWWWWWWW.WWW......",
            "......WWW.WWWWWWWWWWWW.WWW......",
            "......WWW.WWWWWWWWWWWW.WWW......",
            "......WWW..............WWW......",
            ".......WWWWWWWWWWWWWWWWWW.......",
            "........WWWWWWWWWWWWWWWW........",
            "................................"
        };

        /// <summary>
        /// Palette and 16x16 rows for each UiIcon in enum order; the palettes use the same entry
        /// format as BackpackPalette.
        /// </summary>
        private static readonly ValueTuple<string, string[]>[] IconData = new ValueTuple<string, string[]>[]
        {
            ("O:14100A W:F4F1E8 g:B8B2A2", new string[]
            {
                "................",
                "................",
                "...OO......OO...",
                "..OWWO....OWWO..",
                "..OgWWO..OWWgO..",
                "...OgWWOOWWgO...",
                "....OgWWWWgO....",
                ".....OgWWgO.....",
                ".....OWWWWO.....",
                "....OWWggWWO....",
                "...OWWgOOgWWO...",
                "..OWWgO..OgWWO..",
                "..OggO....OggO..",
                "...OO......OO...",
                "................",
                "................"
            }),
            ("O:0C200E G:6EE86E g:2F9A3A", new string[]
            {
                "................",
                "................",
                "...........OOO..",
                "..........OGGgO.",
                ".........OGGgO..",
                "..OO....OGGgO...",
                ".OGGO..OGGgO....",
                ".OgGGOOGGgO.....",
                "..OgGGGGgO......",
                "...OgGGgO.......",
                "....OggO........",
                ".....OO.........",
                "................",
                "................",
                "................",
                "................"
            }),
            ("O:14100A W:F4F1E8 g:B8B2A2", new string[]
            {
                "................",
                "................",
                "................",
                "......OO........",
                ".....OWO........",
                "....OWWOOOOOOO..",
                "...OWWWWWWWWWWO.",
                "..OWWWWWWWWWWWgO",
                "...OgggWWggggggO",
                "....OggOOOOOOOO.",
                ".....OgO........",
                "......OO........",
                "................",
                "................",
                "................",
                "................"
            }),
            ("O:101418 A:8FD8A8 a:3F9A60 h:D8FFE4", new string[]
            {
                "................",
                "................",
                "..OOOOO..OOOOO..",
                "..OhAAO..OhAAO..",
                "..OAAaO..OAAaO..",
                "..OAaaO..OAaaO..",
                "..OOOOO..OOOOO..",
                "................",
                "..OOOOO...OO....",
                "..OhAAO..OhAO...",
                "..OAAaO.OOhAOO..",
                "..OAaaO.OhhhaO..",
                "..OOOOO.OOaaOO..",
                "..........OaO...",
                "..........OO....",
                "................"
            }),
            ("O:12141A W:EEF3F8 g:A6B2C0 Y:E8B840 y:A67A20 b:6E4424", new string[]
            {
                "................",
                "............OOO.",
                "...........OWWO.",
                "..........OWWgO.",
                ".........OWWgO..",
                "........OWWgO...",
                ".......OWWgO....",
                "..OO..OWWgO.....",
                "..OYOOWWgO......",
                "...OYYWgO.......",
                "....OYyO........",
                "...ObOYyO.......",
                "..ObO.OYyO......",
                ".ObO...OO.......",
                ".OO.............",
                "................"
            })
        };

        /// <summary>
        /// One cached texture slot per IconData entry. It is declared after IconData because static
        /// initializers run in textual order, and otherwise IconData would still be null when its
        /// Length is read.
        /// </summary>
        private static readonly Texture2D[] Icons = new Texture2D[IconData.Length];
    }
}

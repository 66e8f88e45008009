/*
 * Draws an IMGUI interface entirely from code: a colour palette, text styles built around a game
 * font found at runtime, and pixel-art frames painted into generated textures. Callers wrap each
 * window's drawing in BeginWindow and EndWindow. In between, helpers such as Window, Card, Button,
 * ItemSlot and Label paint only during Repaint events, and Button also tracks mouse events to
 * report clicks. Styles and textures are built lazily and rebuilt when the font turns up or the
 * textures are lost. A tooltip registered during a frame is kept in static fields, and EndWindow
 * draws it last, after a short delay, so it sits on top.
 */
using System;
using System.Collections.Generic;
using MyBox;
using UnityEngine;
using RPG;

namespace Backpack.UI
{
    /// <summary>
    /// Every field is static, so styles, textures, hover fades and the pending tooltip are shared
    /// by every window that draws through this class.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Frame palette; EnsureTextures converts these to Color32 to paint the generated frame
        /// textures.
        /// </summary>
        public static readonly Color Ink = Rgb(0x0B0D12);
        public static readonly Color Navy = Rgb(0x131720);
        public static readonly Color NavyLight = Rgb(0x1B2130);
        public static readonly Color Gold = Rgb(0xB5A270);
        public static readonly Color Wood = Rgb(0x4C2E31);
        public static readonly Color WoodLight = Rgb(0x6B4346);
        public static readonly Color WoodDark = Rgb(0x2E1B1D);

        /// <summary>
        /// Text palette for Label and Outlined; Text is also the default colour for button captions
        /// and tooltip text.
        /// </summary>
        public static readonly Color Title = Rgb(0xFFD98A);
        public static readonly Color Text = Rgb(0xF4EFE2);
        public static readonly Color Muted = Rgb(0xA9B0C0);
        public static readonly Color Dim = Rgb(0x6C7385);
        public static readonly Color Good = Rgb(0x9FE39A);
        public static readonly Color Bad = Rgb(0xFF8A80);
        public static readonly Color Warn = Rgb(0xFFC679);

        /// <summary>
        /// Splits a packed 0xRRGGBB integer into bytes and scales each to 0..1 with full alpha; for
        /// example 0xFF8000 gives (1, 0.502, 0, 1).
        /// </summary>
        private static UnityEngine.Color Rgb(int rgb)
        {
            return new UnityEngine.Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        /// <summary>
        /// Keeps the colour channels and replaces only alpha; ItemSlot uses it to fade the rarity
        /// tint by the slot's alpha.
        /// </summary>
        public static UnityEngine.Color WithAlpha(UnityEngine.Color c, float a)
        {
            return new UnityEngine.Color(c.r, c.g, c.b, a);
        }

        /// <summary>
        /// Picks a UI scale from the smaller of two values. The first is screen height over 1080,
        /// never below 1. The second is the largest scale at which a width-by-height window still
        /// fits inside the screen minus margin. The result is clamped to 0.4..4. On a 2560x1440
        /// screen, a 1200x800 window gives min(1.333, min(2544/1200, 1424/800) = 1.78) = 1.333. On
        /// 1280x720 it gives min(1, 0.88) = 0.88.
        /// </summary>
        public static float WindowScale(float width, float height, float margin = 16f)
        {
            float px = UnityEngine.Mathf.Max(1f, UnityEngine.Screen.height / 1080f);
            float fit = UnityEngine.Mathf.Min((UnityEngine.Screen.width - margin) / width, (UnityEngine.Screen.height - margin) / height);
            return UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Min(px, fit), 0.4f, 4f);
        }

        /// <summary>
        /// Throttle state for the font search: the cached result, the earliest time of the next
        /// search, and how many searches have run.
        /// </summary>
        private static UnityEngine.Font _gameFont;
        private static float _nextFontSearch;
        private static int _fontSearches;

        /// <summary>
        /// Returns null until a matching font is loaded. After a failed search it waits 2 seconds
        /// before trying again, and 30 seconds once more than 30 searches have run, so a missing
        /// font costs at most one FindObjectsOfTypeAll scan per interval. Once a font is found, no
        /// further search runs.
        /// </summary>
        public static UnityEngine.Font GameFont
        {
            get
            {
                // The null test uses Unity's overloaded equality, so a font that has been
                // destroyed counts as missing and starts a new search.
                if (_gameFont != null || UnityEngine.Time.unscaledTime < _nextFontSearch)
                {
                    return _gameFont;
                }

                _fontSearches++;
                // The first call searches at once because _nextFontSearch starts at zero; the
                // counter only grows, so after about a minute of failures the slow interval
                // applies.
                _nextFontSearch = UnityEngine.Time.unscaledTime + (_fontSearches > 30 ? 30f : 2f);
                try
                {
                    UnityEngine.Font found = null;
                    UnityEngine.Font[] fonts = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Font>();
                    for (int i = 0; i < fonts.Length; i++)
                    {
                        UnityEngine.Font f = fonts[i];
                        // Any font whose name starts with the prefix is taken as a fallback, but
                        // the exact Regular name overrides whatever was found first, whatever the
                        // scan order.
                        if (f != null && f.name != null && f.name.StartsWith("Jersey10",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            if (found == null || f.name.Equals("Jersey10-Regular",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                found = f;
                            }
                        }
                    }

                    _gameFont = found;
                }
                catch (Exception ex)
                {
                    // A failed scan leaves _gameFont as it was and only logs, rate-limited by
                    // LogOnce.
                    LogOnce("fonte do jogo", ex);
                }

                return _gameFont;
            }
        }

        /// <summary>
        /// The font the current styles were built with; EnsureStyles compares it against GameFont
        /// to detect that the font appeared or changed.
        /// </summary>
        private static UnityEngine.Font _stylesFont;
        private static bool _stylesBuilt;

        /// <summary>
        /// Null until EnsureStyles first runs, and replaced with new instances whenever the font
        /// changes, so callers should read these after EnsureStyles rather than keep their own
        /// copies.
        /// </summary>
        public static UnityEngine.GUIStyle TitleStyle;
        public static UnityEngine.GUIStyle H1;
        public static UnityEngine.GUIStyle H2;
        public static UnityEngine.GUIStyle H3;
        public static UnityEngine.GUIStyle Body;
        public static UnityEngine.GUIStyle Small;
        public static UnityEngine.GUIStyle Tiny;
        public static UnityEngine.GUIStyle SmallWrap;
        public static UnityEngine.GUIStyle ButtonText;
        public static UnityEngine.GUIStyle ButtonSmallText;

        /// <summary>
        /// Rebuilds every text style whenever GameFont returns a different object, including when
        /// the font appears after some frames without it. Make reads GUI.skin, which Unity only
        /// allows inside OnGUI, so this must run from GUI code. BeginWindow calls it for that
        /// reason.
        /// </summary>
        public static void EnsureStyles()
        {
            UnityEngine.Font font = GameFont;
            if (_stylesBuilt && font == _stylesFont)
            {
                return;
            }

            _stylesBuilt = true;
            _stylesFont = font;

            // Without the game font, Unity's default font is used, and sizes shrink to 70% to
            // compensate. For example, Tiny drops from 20 to 14.
            float k = font != null ? 1f : 0.7f;

            TitleStyle = Make(font, 42, k, UnityEngine.TextAnchor.MiddleLeft, false);
            H1 = Make(font, 46, k, UnityEngine.TextAnchor.MiddleLeft, false);
            H2 = Make(font, 32, k, UnityEngine.TextAnchor.MiddleLeft, false);
            H3 = Make(font, 27, k, UnityEngine.TextAnchor.MiddleLeft, false);
            Body = Make(font, 25, k, UnityEngine.TextAnchor.MiddleLeft, false);
            Small = Make(font, 22, k, UnityEngine.TextAnchor.MiddleLeft, false);
            Tiny = Make(font, 20, k, UnityEngine.TextAnchor.MiddleLeft, false);
            SmallWrap = Make(font, 22, k, UnityEngine.TextAnchor.UpperLeft, true);
            ButtonText = Make(font, 27, k, UnityEngine.TextAnchor.MiddleLeft, false);
            ButtonSmallText = Make(font, 23, k, UnityEngine.TextAnchor.MiddleLeft, false);
        }

        /// <summary>
        /// Clones the skin's label style with no padding, margin, rich text or colour of its own.
        /// Text colour is white in every state, so GUI.color alone sets the drawn colour. Sizes
        /// never go below 8. Only wrapping styles clip; the others let text overflow their rect.
        /// </summary>
        private static UnityEngine.GUIStyle Make(UnityEngine.Font font, int size, float k, UnityEngine.TextAnchor anchor, bool wrap)
        {
            return new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label)
            {
                font = font,
                fontSize = UnityEngine.Mathf.Max(8, UnityEngine.Mathf.RoundToInt(size * k)),
                fontStyle = UnityEngine.FontStyle.Normal,
                alignment = anchor,
                wordWrap = wrap,
                richText = false,
                clipping = wrap ? UnityEngine.TextClipping.Clip : UnityEngine.TextClipping.Overflow,
                padding = new UnityEngine.RectOffset(0, 0, 0, 0),
                margin = new UnityEngine.RectOffset(0, 0, 0, 0),
                normal = { textColor = UnityEngine.Color.white },
                hover = { textColor = UnityEngine.Color.white },
                active = { textColor = UnityEngine.Color.white }
            };
        }

        /// <summary>
        /// Single shared GUIContent reused by TextWidth and TextHeight to avoid allocating on each
        /// measure; it keeps the last measured text.
        /// </summary>
        private static readonly UnityEngine.GUIContent TempContent = new UnityEngine.GUIContent();

        /// <summary>
        /// Returns 0 for null or empty text without touching the style; otherwise it returns the
        /// single-line width from CalcSize.
        /// </summary>
        public static float TextWidth(string text, UnityEngine.GUIStyle style)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }

            TempContent.text = text;
            return style.CalcSize(TempContent).x;
        }

        /// <summary>
        /// Height of the text wrapped at the given width. EndWindow uses it to size the tooltip
        /// box.
        /// </summary>
        public static float TextHeight(string text, UnityEngine.GUIStyle style, float width)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }

            TempContent.text = text;
            return style.CalcHeight(TempContent, width);
        }

        /// <summary>
        /// Small CPU-side canvas for painting pixel-art frames before they become textures.
        /// Coordinates put y=0 at the top, like GUI rects.
        /// </summary>
        private sealed class Px
        {
            private readonly int _w;
            private readonly int _h;
            private readonly UnityEngine.Color32[] _pixels;

            public Px(int w, int h)
            {
                _w = w;
                _h = h;
                _pixels = new UnityEngine.Color32[w * h];
            }

            public void Set(int x, int y, UnityEngine.Color32 color)
            {
                // Writes outside the canvas are dropped, so Fill and Round may be given rects that
                // overhang the edges.
                if (x < 0 || y < 0 || x >= _w || y >= _h)
                {
                    return;
                }

                // Flips rows because Texture2D pixel arrays start at the bottom row. With a 24x24
                // canvas, Set(2, 2) writes index 21*24+2 = 506.
                _pixels[(_h - 1 - y) * _w + x] = color;
            }

            public void Fill(int x, int y, int w, int h, UnityEngine.Color32 color)
            {
                for (int yy = y; yy < y + h; yy++)
                {
                    for (int xx = x; xx < x + w; xx++)
                    {
                        Set(xx, yy, color);
                    }
                }
            }

            /// <summary>
            /// Fills a rect but skips pixels whose distance to the nearest horizontal edge plus the
            /// nearest vertical edge is below r, cutting a diagonal off each corner. With r=2, the
            /// pixels at (0,0), (1,0) and (0,1) of every corner are skipped. With r=1, only the
            /// corner pixel is skipped.
            /// </summary>
            public void Round(int x0, int y0, int w, int h, int r, UnityEngine.Color32 color)
            {
                for (int yy = 0; yy < h; yy++)
                {
                    for (int xx = 0; xx < w; xx++)
                    {
                        int edge = UnityEngine.Mathf.Min(xx, w - 1 - xx) + UnityEngine.Mathf.Min(yy, h - 1 - yy);
                        if (edge >= r)
                        {
                            Set(x0 + xx, y0 + yy, color);
                        }
                    }
                }
            }

            /// <summary>
            /// Enlarges the canvas by an integer factor with nearest-neighbour sampling and point
            /// filtering, so pixel edges stay hard. The texture is hidden and not saved, so it
            /// survives scene loads and is never released here.
            /// </summary>
            public UnityEngine.Texture2D ToTexture(string name, int scale)
            {
                int W = _w * scale;
                int H = _h * scale;
                UnityEngine.Texture2D tex = new UnityEngine.Texture2D(W, H, UnityEngine.TextureFormat.RGBA32, false)
                {
                    filterMode = UnityEngine.FilterMode.Point,
                    wrapMode = UnityEngine.TextureWrapMode.Clamp,
                    hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                    name = name
                };

                UnityEngine.Color32[] pixels = new UnityEngine.Color32[W * H];
                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        // Rows are copied as stored, which keeps the flip applied in Set; with
                        // scale 2, texture pixel (5, 7) reads canvas pixel (2, 3).
                        pixels[y * W + x] = _pixels[(y / scale) * _w + (x / scale)];
                    }
                }

                tex.SetPixels32(pixels);
                // Skips mipmaps and makes the texture non-readable, which frees its CPU copy; its
                // pixels cannot be changed after this.
                tex.Apply(false, true);
                return tex;
            }
        }

        /// <summary>
        /// Set before the build starts. The guard also checks the window background, so this flag
        /// alone never stops a rebuild.
        /// </summary>
        private static bool _texturesBuilt;

        private static UnityEngine.GUIStyle _window;
        private static UnityEngine.GUIStyle _header;
        private static UnityEngine.GUIStyle _card;
        private static UnityEngine.GUIStyle _inset;
        private static UnityEngine.GUIStyle _tooltipBox;
        private static UnityEngine.GUIStyle _slot;
        /// <summary>
        /// One style per button kind, indexed by the clamped ButtonKind value; the five slots match
        /// the five entries of the kinds table in EnsureTextures.
        /// </summary>
        private static readonly UnityEngine.GUIStyle[] ButtonNormal = new UnityEngine.GUIStyle[5];
        private static readonly UnityEngine.GUIStyle[] ButtonHover = new UnityEngine.GUIStyle[5];
        private static readonly UnityEngine.GUIStyle[] ButtonPressed = new UnityEngine.GUIStyle[5];
        private static UnityEngine.GUIStyle _buttonDisabled;

        private static UnityEngine.Texture2D _glow;
        private static UnityEngine.Texture2D _shade;

        /// <summary>
        /// Paints every frame texture and wraps each in a nine-slice style. Borders are given in
        /// texture pixels, which are twice the canvas pixels because each texture is built at scale
        /// 2.
        /// </summary>
        private static void EnsureTextures()
        {
            // Unity's null check on the background catches textures that were destroyed, and
            // rebuilds them all.
            if (_texturesBuilt && _window != null && _window.normal.background != null)
            {
                return;
            }

            _texturesBuilt = true;

            UnityEngine.Color32 ink = Ink;
            UnityEngine.Color32 navy = Navy;
            UnityEngine.Color32 navyL = NavyLight;
            UnityEngine.Color32 gold = Gold;
            UnityEngine.Color32 wood = Wood;
            UnityEngine.Color32 woodL = WoodLight;
            UnityEngine.Color32 woodD = WoodDark;
            UnityEngine.Color32 highlight = new UnityEngine.Color32(37, 44, 61, 255);
            UnityEngine.Color32 parchment = new UnityEngine.Color32(96, 91, 77, 255);

            // The window frame is drawn in layers: an outline with cut corners, a wood frame with
            // a light top-left and dark bottom-right bevel, a gold line, an ink line, then the
            // navy centre. Four single pixels mark the inner corners.
            Px win = new Px(24, 24);
            win.Round(0, 0, 24, 24, 2, ink);
            win.Round(1, 1, 22, 22, 1, wood);
            win.Fill(2, 1, 20, 1, woodL);
            win.Fill(1, 2, 1, 19, woodL);
            win.Fill(1, 22, 22, 1, woodD);
            win.Fill(22, 2, 1, 20, woodD);
            win.Fill(4, 4, 16, 16, gold);
            win.Fill(5, 5, 14, 14, ink);
            win.Fill(6, 6, 12, 12, navy);
            foreach ((int cx, int cy) in new[] { (2, 2), (21, 2), (2, 21), (21, 21) })
            {
                win.Set(cx, cy, new UnityEngine.Color32(255, 216, 106, 255));
            }
            // A 12-pixel border on the 48-pixel texture keeps the outer 6 canvas pixels
            // unstretched. That covers the frame through the ink line at canvas pixel 5, so only
            // the navy centre stretches.
            _window = Nine(win.ToTexture("Backpack_UiWindow", 2), 12, 12, 12, 12);

            // Header strip: horizontal stripes on an 8x16 canvas.
            Px head = new Px(8, 16);
            head.Fill(0, 0, 8, 16, wood);
            head.Fill(0, 0, 8, 1, woodL);
            head.Fill(0, 5, 8, 1, woodD);
            head.Fill(0, 10, 8, 1, woodD);
            head.Fill(0, 6, 8, 1, new UnityEngine.Color32(88, 54, 57, 255));
            head.Fill(0, 11, 8, 1, new UnityEngine.Color32(88, 54, 57, 255));
            head.Fill(0, 13, 8, 1, woodD);
            head.Fill(0, 14, 8, 1, gold);
            head.Fill(0, 15, 8, 1, ink);
            // No left or right border, so the strip stretches horizontally in full. Top 4 keeps
            // canvas rows 0-1 and bottom 6 keeps rows 13-15 (dark, gold, ink), so those edge lines
            // keep their thickness at any height.
            _header = Nine(head.ToTexture("Backpack_UiHeader", 2), 0, 0, 4, 6);

            // Card: outline, a parchment ring, a navy-light centre and a one-pixel highlight on
            // the centre's top row.
            Px card = new Px(12, 12);
            card.Round(0, 0, 12, 12, 2, ink);
            card.Round(1, 1, 10, 10, 1, parchment);
            card.Fill(2, 2, 8, 8, navyL);
            card.Fill(2, 2, 8, 1, highlight);
            _card = Nine(card.ToTexture("Backpack_UiCard", 2), 8, 8, 8, 8);

            // Inset: a dark well with a darker top row and a lighter bottom row, so it reads as
            // sunk into the panel.
            Px ins = new Px(8, 8);
            ins.Round(0, 0, 8, 8, 1, ink);
            ins.Fill(1, 1, 6, 6, new UnityEngine.Color32(14, 17, 24, 255));
            ins.Fill(1, 1, 6, 1, new UnityEngine.Color32(6, 8, 12, 255));
            ins.Fill(1, 6, 6, 1, new UnityEngine.Color32(36, 42, 58, 255));
            _inset = Nine(ins.ToTexture("Backpack_UiInset", 2), 6, 6, 6, 6);

            // The tooltip fill is slightly translucent (alpha 245), so content behind the box
            // shows faintly through it.
            Px tip = new Px(8, 8);
            tip.Round(0, 0, 8, 8, 1, gold);
            tip.Fill(1, 1, 6, 6, new UnityEngine.Color32(11, 14, 20, 245));
            _tooltipBox = Nine(tip.ToTexture("Backpack_UiTooltip", 2), 6, 6, 6, 6);

            Px slot = new Px(12, 12);
            slot.Round(0, 0, 12, 12, 2, ink);
            // The slot's ring is painted white so the tint ItemSlot applies shows its colour at
            // full strength there, while the darker fill stays dark.
            slot.Round(1, 1, 10, 10, 1, new UnityEngine.Color32(255, 255, 255, 255));
            slot.Fill(2, 2, 8, 8, new UnityEngine.Color32(16, 19, 28, 255));
            slot.Fill(2, 2, 8, 1, new UnityEngine.Color32(5, 6, 9, 255));
            slot.Fill(2, 9, 8, 1, new UnityEngine.Color32(34, 40, 54, 255));
            _slot = Nine(slot.ToTexture("Backpack_UiSlot", 2), 8, 8, 8, 8);

            (UnityEngine.Color32 fill, UnityEngine.Color32 light, UnityEngine.Color32 lip)[] kinds = new[]
            {
                (new UnityEngine.Color32(31, 154, 18, 255), new UnityEngine.Color32(92, 207, 74, 255), new UnityEngine.Color32(12, 69, 10, 255)),
                (new UnityEngine.Color32(10, 115, 192, 255), new UnityEngine.Color32(72, 168, 240, 255), new UnityEngine.Color32(46, 49, 146, 255)),
                (new UnityEngine.Color32(178, 36, 46, 255), new UnityEngine.Color32(228, 90, 100, 255), new UnityEngine.Color32(109, 36, 46, 255)),
                (new UnityEngine.Color32(217, 154, 18, 255), new UnityEngine.Color32(255, 212, 90, 255), new UnityEngine.Color32(122, 74, 8, 255)),
                (new UnityEngine.Color32(43, 49, 66, 255), new UnityEngine.Color32(70, 80, 106, 255), new UnityEngine.Color32(20, 24, 33, 255)),
            };
            // Three states per kind. Hover brightens fill and light and swaps the outline colour.
            // Pressed darkens the fill and shifts the body down. The bottom border of 10 keeps the
            // lower lip unstretched.
            for (int i = 0; i < kinds.Length; i++)
            {
                (UnityEngine.Color32 fill, UnityEngine.Color32 light, UnityEngine.Color32 lip) = kinds[i];
                ButtonNormal[i] = Nine(ButtonTexture("Backpack_UiButton" + i, fill, light, lip, ink, false), 6, 6, 6, 10);
                ButtonHover[i] = Nine(ButtonTexture("Backpack_UiButton" + i + "Hover", Lighten(fill, 0.16f), Lighten(light, 0.2f), lip,
                    new UnityEngine.Color32(255, 226, 154, 255), false), 6, 6, 6, 10);
                ButtonPressed[i] = Nine(ButtonTexture("Backpack_UiButton" + i + "Pressed", Darken(fill, 0.1f), fill, lip, ink, true), 6, 6, 6, 10);
            }
            // A single disabled style serves all kinds, because DrawButton ignores the kind for
            // disabled buttons.
            _buttonDisabled = Nine(ButtonTexture("Backpack_UiButtonDisabled", new UnityEngine.Color32(58, 63, 74, 255),
                new UnityEngine.Color32(74, 80, 92, 255), new UnityEngine.Color32(35, 38, 45, 255), new UnityEngine.Color32(17, 19, 24, 255), false), 6, 6, 6, 10);

            // Both are white radial falloffs tinted at draw time. Glow uses power 2 for a tighter
            // fade and shade uses 1.2 for a wider one; at half radius, glow alpha is about 64 and
            // shade about 111.
            _glow = RadialTexture("Backpack_UiGlow", 48, 2f);
            _shade = RadialTexture("Backpack_UiShade", 48, 1.2f);
        }

        /// <summary>
        /// Paints a 16x16 button. The unpressed body fills rows 1-11 with a darkened last row. The
        /// pressed body starts at row 3, so its top drops two canvas pixels, four texture pixels.
        /// </summary>
        private static UnityEngine.Texture2D ButtonTexture(string name, UnityEngine.Color32 fill, UnityEngine.Color32 light, UnityEngine.Color32 lip, UnityEngine.Color32 outline, bool pressed)
        {
            Px b = new Px(16, 16);
            b.Round(0, 0, 16, 16, 2, outline);
            b.Round(1, 1, 14, 14, 1, lip);
            if (pressed)
            {
                b.Fill(1, 3, 14, 11, fill);
                b.Fill(2, 3, 12, 1, light);
            }
            else
            {
                // Two overlapping fills give the body cut corners inside the lip; the light row
                // and two side pixels then form the top highlight.
                b.Fill(2, 1, 12, 11, fill);
                b.Fill(1, 2, 14, 10, fill);
                b.Fill(2, 1, 12, 1, light);
                b.Set(1, 2, light);
                b.Set(14, 2, light);
                b.Fill(1, 11, 14, 1, Darken(fill, 0.12f));
            }

            return b.ToTexture(name, 2);
        }

        /// <summary>
        /// Builds a square white texture whose alpha falls from 1 at the centre to 0 at the edge as
        /// (1 - distance/radius)^power. Pixels past the radius stay transparent. Bilinear filtering
        /// keeps the gradient smooth when stretched.
        /// </summary>
        private static UnityEngine.Texture2D RadialTexture(string name, int size, float power)
        {
            UnityEngine.Texture2D tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false)
            {
                filterMode = UnityEngine.FilterMode.Bilinear,
                wrapMode = UnityEngine.TextureWrapMode.Clamp,
                hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                name = name
            };

            UnityEngine.Color32[] pixels = new UnityEngine.Color32[size * size];
            float center = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The radius is (size-1)/2, so for size 48 the centre is at 23.5. The middle
                    // four pixels all sit at equal distance and get equal alpha.
                    float d = UnityEngine.Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / center;
                    float a = UnityEngine.Mathf.Pow(UnityEngine.Mathf.Clamp01(1f - d), power);
                    pixels[y * size + x] = new UnityEngine.Color32(255, 255, 255, (byte)UnityEngine.Mathf.RoundToInt(a * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Moves each channel the fraction k toward 255 and keeps alpha; a channel of 100 with k
        /// 0.2 becomes 100 + 155*0.2 = 131.
        /// </summary>
        private static UnityEngine.Color32 Lighten(UnityEngine.Color32 c, float k)
        {
            return new UnityEngine.Color32((byte)UnityEngine.Mathf.Min(255f, c.r + (255 - c.r) * k),
                (byte)UnityEngine.Mathf.Min(255f, c.g + (255 - c.g) * k),
                (byte)UnityEngine.Mathf.Min(255f, c.b + (255 - c.b) * k), c.a);
        }

        /// <summary>
        /// Scales each channel by 1-k and truncates, keeping alpha; 100 with k 0.1 becomes 90.
        /// </summary>
        private static UnityEngine.Color32 Darken(UnityEngine.Color32 c, float k)
        {
            return new UnityEngine.Color32((byte)(c.r * (1f - k)), (byte)(c.g * (1f - k)), (byte)(c.b * (1f - k)), c.a);
        }

        /// <summary>
        /// A style with only a background and border, so drawing it paints the nine-sliced texture
        /// and no text.
        /// </summary>
        private static UnityEngine.GUIStyle Nine(UnityEngine.Texture2D tex, int left, int right, int top, int bottom)
        {
            return new UnityEngine.GUIStyle
            {
                border = new UnityEngine.RectOffset(left, right, top, bottom),
                normal = { background = tex }
            };
        }

        /// <summary>
        /// Most helpers below draw only when this holds, so calling them during layout or input
        /// events is harmless and paints nothing.
        /// </summary>
        private static bool Repaint => UnityEngine.Event.current.type == UnityEngine.EventType.Repaint;

        /// <summary>
        /// Skips null styles and rects with no area; the four false flags draw the normal state
        /// whatever the mouse is doing.
        /// </summary>
        private static void Draw(UnityEngine.Rect r, UnityEngine.GUIStyle style)
        {
            if (!Repaint || style == null || r.width <= 0f || r.height <= 0f)
            {
                return;
            }

            style.Draw(r, false, false, false, false);
        }

        /// <summary>
        /// Multiplies the tint into GUI.color and restores the old colour afterwards, so nested
        /// tints and a caller's fade combine.
        /// </summary>
        private static void Draw(UnityEngine.Rect r, UnityEngine.GUIStyle style, UnityEngine.Color tint)
        {
            if (!Repaint)
            {
                return;
            }

            UnityEngine.Color prev = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(tint.r * prev.r, tint.g * prev.g, tint.b * prev.b, tint.a * prev.a);
            Draw(r, style);
            UnityEngine.GUI.color = prev;
        }

        /// <summary>
        /// Draws a soft black shadow under the frame first. It extends 30 pixels on each side, 10
        /// above and 50 below, so it falls mostly downward. It takes 45% of the caller's alpha.
        /// </summary>
        public static void Window(UnityEngine.Rect r)
        {
            EnsureTextures();
            if (!Repaint)
            {
                return;
            }

            UnityEngine.Color prev = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(0f, 0f, 0f, 0.45f * prev.a);
            UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(r.x - 30f, r.y - 10f, r.width + 60f, r.height + 60f), _shade);
            UnityEngine.GUI.color = prev;
            Draw(r, _window);
        }

        public static void Header(UnityEngine.Rect r)
        {
            EnsureTextures();
            Draw(r, _header);
        }

        public static void Card(UnityEngine.Rect r)
        {
            EnsureTextures();
            Draw(r, _card);
        }

        public static void Inset(UnityEngine.Rect r)
        {
            EnsureTextures();
            Draw(r, _inset);
        }

        /// <summary>
        /// Paints a flat rect using Unity's built-in white texture tinted by the colour times
        /// GUI.color.
        /// </summary>
        public static void Solid(UnityEngine.Rect r, UnityEngine.Color color)
        {
            if (!Repaint)
            {
                return;
            }

            UnityEngine.Color prev = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(color.r * prev.r, color.g * prev.g, color.b * prev.b, color.a * prev.a);
            UnityEngine.GUI.DrawTexture(r, UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = prev;
        }

        /// <summary>
        /// Unlike Solid, this replaces the RGB of GUI.color instead of multiplying it, and only the
        /// alpha combines with the caller's.
        /// </summary>
        public static void Glow(UnityEngine.Rect r, UnityEngine.Color color)
        {
            EnsureTextures();
            if (!Repaint)
            {
                return;
            }

            UnityEngine.Color prev = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(color.r, color.g, color.b, color.a * prev.a);
            UnityEngine.GUI.DrawTexture(r, _glow);
            UnityEngine.GUI.color = prev;
        }

        /// <summary>
        /// Stretches the whole texture over the rect with alpha blending, fading it by alpha times
        /// the current GUI alpha.
        /// </summary>
        public static void Icon(UnityEngine.Rect r, UnityEngine.Texture2D tex, float alpha = 1f)
        {
            if (!Repaint || tex == null)
            {
                return;
            }

            UnityEngine.Color prev = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(prev.r, prev.g, prev.b, prev.a * alpha);
            UnityEngine.GUI.DrawTexture(r, tex, UnityEngine.ScaleMode.StretchToFill, true);
            UnityEngine.GUI.color = prev;
        }

        /// <summary>
        /// Same as the alpha overload, but multiplies a full tint into GUI.color.
        /// </summary>
        public static void Icon(UnityEngine.Rect r, UnityEngine.Texture2D tex, UnityEngine.Color tint)
        {
            if (!Repaint || tex == null)
            {
                return;
            }

            UnityEngine.Color prev = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(tint.r * prev.r, tint.g * prev.g, tint.b * prev.b, tint.a * prev.a);
            UnityEngine.GUI.DrawTexture(r, tex, UnityEngine.ScaleMode.StretchToFill, true);
            UnityEngine.GUI.color = prev;
        }

        /// <summary>
        /// Draws only the sprite's part of its texture, using the coordinates from PixelArt.UV,
        /// stretched to the rect.
        /// </summary>
        public static void Sprite(UnityEngine.Rect r, UnityEngine.Sprite sprite, float alpha = 1f)
        {
            if (!Repaint || sprite == null || sprite.texture == null)
            {
                return;
            }

            UnityEngine.Color prev = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(prev.r, prev.g, prev.b, prev.a * alpha);
            UnityEngine.GUI.DrawTextureWithTexCoords(r, sprite.texture, PixelArt.UV(sprite), true);
            UnityEngine.GUI.color = prev;
        }

        /// <summary>
        /// Scales the sprite's texture rect to fit inside r, keeps its aspect and centres it. A
        /// 32x16 sprite in a 64x64 rect scales by min(2, 4) = 2 to 64x32, offset 16 down.
        /// </summary>
        public static void SpriteFit(UnityEngine.Rect r, UnityEngine.Sprite sprite, float alpha = 1f)
        {
            if (sprite == null)
            {
                return;
            }

            UnityEngine.Rect f = sprite.textureRect;
            float scale = UnityEngine.Mathf.Min(r.width / UnityEngine.Mathf.Max(1f, f.width), r.height / UnityEngine.Mathf.Max(1f, f.height));
            float dw = f.width * scale;
            float dh = f.height * scale;
            Sprite(new UnityEngine.Rect(r.x + (r.width - dw) / 2f, r.y + (r.height - dh) / 2f, dw, dh), sprite, alpha);
        }

        /// <summary>
        /// Draws a black copy 1 pixel right and 2 down at 80% of the text alpha, then the text, so
        /// the shadow sits behind it. Empty text draws nothing.
        /// </summary>
        public static void Label(UnityEngine.Rect r, string text, UnityEngine.GUIStyle style, UnityEngine.Color color, bool shadow = true)
        {
            if (!Repaint || string.IsNullOrEmpty(text) || style == null)
            {
                return;
            }

            UnityEngine.Color prev = UnityEngine.GUI.color;
            if (shadow)
            {
                UnityEngine.GUI.color = new UnityEngine.Color(0f, 0f, 0f, 0.8f * color.a * prev.a);
                UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + 1f, r.y + 2f, r.width, r.height), text, style);
            }

            UnityEngine.GUI.color = new UnityEngine.Color(color.r * prev.r, color.g * prev.g, color.b * prev.b, color.a * prev.a);
            UnityEngine.GUI.Label(r, text, style);
            UnityEngine.GUI.color = prev;
        }

        /// <summary>
        /// Changes the shared style's alignment only for this call and restores it, so other users
        /// of the same style keep their anchor.
        /// </summary>
        public static void Label(UnityEngine.Rect r, string text, UnityEngine.GUIStyle style, UnityEngine.Color color, UnityEngine.TextAnchor anchor, bool shadow = true)
        {
            if (style == null)
            {
                return;
            }

            UnityEngine.TextAnchor prev = style.alignment;
            style.alignment = anchor;
            Label(r, text, style, color, shadow);
            style.alignment = prev;
        }

        /// <summary>
        /// Draws eight black copies around the text, then the coloured text on top. Thickness
        /// scales the offsets: at 2, the copies sit 2 pixels off along the axes and 1.4 on the
        /// diagonals. The text colour replaces GUI.color's RGB, as in Glow.
        /// </summary>
        public static void Outlined(UnityEngine.Rect r, string text, UnityEngine.GUIStyle style, UnityEngine.Color color, float thickness = 2f)
        {
            if (!Repaint || string.IsNullOrEmpty(text) || style == null)
            {
                return;
            }

            UnityEngine.Color prev = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(0f, 0f, 0f, color.a * prev.a);
            for (int i = 0; i < OutlineOffsets.Length; i++)
            {
                UnityEngine.Vector2 o = OutlineOffsets[i] * thickness;
                UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + o.x, r.y + o.y, r.width, r.height), text, style);
            }

            UnityEngine.GUI.color = new UnityEngine.Color(color.r, color.g, color.b, color.a * prev.a);
            UnityEngine.GUI.Label(r, text, style);
            UnityEngine.GUI.color = prev;
        }

        /// <summary>
        /// Four axis and four diagonal unit-ish directions; the diagonals use 0.7 so all eight
        /// copies sit roughly the same distance away.
        /// </summary>
        private static readonly UnityEngine.Vector2[] OutlineOffsets = new UnityEngine.Vector2[]
        {
            new UnityEngine.Vector2(-1f, 0f), new UnityEngine.Vector2(1f, 0f),
            new UnityEngine.Vector2(0f, -1f), new UnityEngine.Vector2(0f, 1f),
            new UnityEngine.Vector2(-0.7f, -0.7f), new UnityEngine.Vector2(0.7f, -0.7f),
            new UnityEngine.Vector2(-0.7f, 0.7f), new UnityEngine.Vector2(0.7f, 0.7f)
        };

        /// <summary>
        /// Uses the current event's mouse position, which is in the coordinates of the enclosing
        /// GUI group.
        /// </summary>
        public static bool MouseOver(UnityEngine.Rect r)
        {
            return r.Contains(UnityEngine.Event.current.mousePosition);
        }

        /// <summary>
        /// Fade level from 0 to 1 per button, keyed by its rect, so the hover glow can ease in and
        /// out across frames.
        /// </summary>
        private static readonly Dictionary<int, float> HoverAmounts = new();

        /// <summary>
        /// Builds the key from the integer parts of x, y and width, so rects differing only in
        /// height or fractions share a fade value. The value moves 9 per second toward 1 or 0, with
        /// the frame time capped at 0.1. At 60 fps that is about 0.15 per frame, so a full fade
        /// takes about seven frames.
        /// </summary>
        private static float HoverAmount(UnityEngine.Rect r, bool hover)
        {
            int key = (int)r.x * 73856093 ^ (int)r.y * 19349663 ^ (int)r.width * 83492791;
            HoverAmounts.TryGetValue(key, out float a);
            a = UnityEngine.Mathf.MoveTowards(a, hover ? 1f : 0f, UnityEngine.Mathf.Min(0.1f, UnityEngine.Time.unscaledDeltaTime) * 9f);
            // When more than 512 keys build up, every entry is dropped, and all fades restart from
            // 0.
            if (HoverAmounts.Count > 512)
            {
                HoverAmounts.Clear();
            }

            HoverAmounts[key] = a;
            return a;
        }

        /// <summary>
        /// Seeds GetControlID so these buttons get IDs apart from other controls' hints.
        /// </summary>
        private static readonly int ButtonHash = "BackpackUiButton".GetHashCode();

        /// <summary>
        /// Returns true only on the mouse-up that ends a press begun on this button. It requests a
        /// control ID on every event type, because IMGUI needs the same calls in the same order
        /// each event. Drawing and tooltip registration happen only during Repaint.
        /// </summary>
        public static bool Button(UnityEngine.Rect r, string text, ButtonKind kind, bool enabled = true, UnityEngine.Texture2D icon = null, string tooltip = null, bool small = false)
        {
            EnsureTextures();
            int id = UnityEngine.GUIUtility.GetControlID(ButtonHash, UnityEngine.FocusType.Passive, r);
            UnityEngine.Event e = UnityEngine.Event.current;
            bool hover = MouseOver(r);
            bool clicked = false;

            switch (e.GetTypeForControl(id))
            {
                case UnityEngine.EventType.MouseDown:
                    // Only a left press inside an enabled button captures the mouse; using the
                    // event stops controls drawn later from reacting to the same press.
                    if (hover && enabled && e.button == 0)
                    {
                        UnityEngine.GUIUtility.hotControl = id;
                        e.Use();
                    }

                    break;
                case UnityEngine.EventType.MouseDrag:
                    if (UnityEngine.GUIUtility.hotControl == id)
                    {
                        e.Use();
                    }

                    break;
                // Releasing over the button counts as a click. Releasing elsewhere cancels it, but
                // still frees the capture and uses the event.
                case UnityEngine.EventType.MouseUp:
                    if (UnityEngine.GUIUtility.hotControl == id)
                    {
                        UnityEngine.GUIUtility.hotControl = 0;
                        e.Use();
                        if (hover && enabled)
                        {
                            clicked = true;
                            GameSounds.PlayUi("UI_BUTTON_SELECTION", 0.7f);
                        }
                    }

                    break;
                case UnityEngine.EventType.Repaint:
                    // The pressed look shows only while this button holds the mouse and the
                    // pointer is still inside it.
                    bool pressed = enabled && UnityEngine.GUIUtility.hotControl == id && hover;
                    // Reads as (enabled and hovered with no control holding the mouse) or pressed,
                    // so hovering while another control is dragging does not light this one.
                    float hoverAmount = HoverAmount(r, enabled && hover && UnityEngine.GUIUtility.hotControl == 0 || pressed);
                    DrawButton(r, text, kind, enabled, hoverAmount, pressed, icon, small);
                    if (hover && !string.IsNullOrEmpty(tooltip))
                    {
                        Tooltip(tooltip);
                    }

                    break;
            }

            return clicked;
        }

        /// <summary>
        /// Chooses the disabled, pressed or normal frame, then places the icon and caption centred
        /// in a content band. The band starts 3 pixels below the top and is 12 pixels shorter than
        /// the rect, which keeps content above the button's lower lip.
        /// </summary>
        private static void DrawButton(UnityEngine.Rect r, string text, ButtonKind kind, bool enabled, float hover, bool pressed, UnityEngine.Texture2D icon, bool small)
        {
            // Clamps the kind into 0..4, so an out-of-range value draws as the first or last kind.
            int k = UnityEngine.Mathf.Clamp((int)kind, 0, ButtonNormal.Length - 1);
            if (!enabled)
            {
                Draw(r, _buttonDisabled);
            }
            else if (pressed)
            {
                Draw(r, ButtonPressed[k]);
            }
            else
            {
                // The glow extends well past the button and pulses between 85% and 100% strength;
                // the hover frame is then faded over the normal one by the hover amount.
                if (hover > 0.01f)
                {
                    float pulse = 0.85f + 0.15f * UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 6f);
                    Glow(new UnityEngine.Rect(r.x - 18f, r.y - 16f, r.width + 36f, r.height + 34f), new UnityEngine.Color(1f, 0.85f, 0.45f, 0.28f * hover * pulse));
                }

                Draw(r, ButtonNormal[k]);
                if (hover > 0.01f)
                {
                    Draw(r, ButtonHover[k], new UnityEngine.Color(1f, 1f, 1f, hover));
                }
            }

            UnityEngine.GUIStyle style = small ? ButtonSmallText : ButtonText;
            float pressOffset = pressed ? 3f : 0f;
            // Pressed buttons move their content down 3 pixels, matching the lower body of the
            // pressed texture.
            float top = r.y + 3f + pressOffset;
            float height = r.height - 12f;
            float iconSize = UnityEngine.Mathf.Min(small ? 26f : 32f, height);
            float pad = small ? 6f : 8f;

            float textW = TextWidth(text, style);
            float contentW = textW + (icon != null ? iconSize + (textW > 0f ? pad : 0f) : 0f);
            // If icon plus text would leave less than 8 pixels on each side, it retries with a
            // smaller text style and a 26-pixel icon. For example, in a 200-wide button, 190
            // pixels of content exceeds 184 and switches. It does not shrink further if that still
            // overflows.
            if (contentW > r.width - 16f)
            {
                style = small ? Small : ButtonSmallText;
                iconSize = UnityEngine.Mathf.Min(26f, height);
                textW = TextWidth(text, style);
                contentW = textW + (icon != null ? iconSize + (textW > 0f ? pad : 0f) : 0f);
            }

            // Centres the content but never starts closer than 8 pixels to the left edge, so wide
            // content runs off the right side.
            float x = r.x + UnityEngine.Mathf.Max(8f, (r.width - contentW) / 2f);
            float centerY = top + height / 2f;

            UnityEngine.Color textColor = enabled ? Text : new UnityEngine.Color(0.62f, 0.64f, 0.68f, 1f);
            float alpha = enabled ? 1f : 0.55f;

            if (icon != null)
            {
                if (Repaint)
                {
                    UnityEngine.Color prev = UnityEngine.GUI.color;
                    UnityEngine.GUI.color = new UnityEngine.Color(prev.r, prev.g, prev.b, prev.a * alpha);
                    UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(x, centerY - iconSize / 2f, iconSize, iconSize), icon, UnityEngine.ScaleMode.ScaleToFit, true);
                    UnityEngine.GUI.color = prev;
                }

                x += iconSize + pad;
            }

            if (!string.IsNullOrEmpty(text))
            {
                Label(new UnityEngine.Rect(x, top, textW + 4f, height), text, style, textColor, UnityEngine.TextAnchor.MiddleLeft);
            }
        }

        /// <summary>
        /// Tints the slot frame with the rarity colour of the item found by Game.ItemInfo.Get, or
        /// with a neutral grey when none is found. The icon goes inside an 8-pixel margin, fitted
        /// by aspect.
        /// </summary>
        public static void ItemSlot(UnityEngine.Rect r, string itemId, float alpha = 1f)
        {
            EnsureTextures();
            ItemDataSO d = Game.ItemInfo.Get(itemId);
            UnityEngine.Color rc = d != null ? Game.ItemInfo.RarityColor(d.Rarity) : new UnityEngine.Color(0.3f, 0.33f, 0.4f, 1f);
            Draw(r, _slot, WithAlpha(rc, alpha));

            UnityEngine.Rect icon = new UnityEngine.Rect(r.x + 8f, r.y + 8f, r.width - 16f, r.height - 16f);
            if (d != null && d.itemIcon != null && d.itemIcon.texture != null)
            {
                SpriteFit(icon, d.itemIcon, alpha);
            }
            else
            {
                // With no usable icon, a faint placeholder icon fills the middle 70% of the inner
                // area.
                Icon(new UnityEngine.Rect(icon.x + icon.width * 0.15f, icon.y + icon.height * 0.15f, icon.width * 0.7f, icon.height * 0.7f), PixelArt.Icon(UiIcon.Sword), new UnityEngine.Color(0.55f, 0.6f, 0.7f, 0.28f * alpha));
            }
        }

        /// <summary>
        /// _tooltip is the text requested this frame, _tooltipShown the text whose timer is
        /// running, and _tooltipSince when that text first appeared.
        /// </summary>
        private static string _tooltip;
        private static string _tooltipShown;
        private static float _tooltipSince;

        /// <summary>
        /// Only records during Repaint; the last call before EndWindow wins, and nothing is drawn
        /// until EndWindow runs.
        /// </summary>
        public static void Tooltip(string text)
        {
            if (Repaint)
            {
                _tooltip = text;
            }
        }

        /// <summary>
        /// Must run before any control of the window is drawn. It builds styles and textures and
        /// clears the tooltip request at the start of each Repaint, so a tooltip lasts only while
        /// something asks for it every frame.
        /// </summary>
        public static void BeginWindow()
        {
            EnsureStyles();
            EnsureTextures();
            if (Repaint)
            {
                _tooltip = null;
            }
        }

        /// <summary>
        /// Call after all controls so the tooltip paints over them. A new text restarts the timer;
        /// the same text keeps it. The box appears 0.35 seconds after hovering starts and fades in
        /// over 0.15 seconds: hovered at 10.0, it shows at 10.35 and is opaque at 10.5.
        /// </summary>
        public static void EndWindow(float screenW, float screenH)
        {
            if (!Repaint)
            {
                return;
            }

            if (_tooltip != _tooltipShown)
            {
                _tooltipShown = _tooltip;
                _tooltipSince = UnityEngine.Time.unscaledTime;
            }

            if (_tooltip == null || UnityEngine.Time.unscaledTime - _tooltipSince < 0.35f)
            {
                return;
            }

            // Width is capped at 380 so long text wraps; the height is measured with the wrapping
            // style at that width.
            float w = UnityEngine.Mathf.Min(380f, TextWidth(_tooltip, Small) + 4f);
            float h = TextHeight(_tooltip, SmallWrap, w);
            UnityEngine.Vector2 m = UnityEngine.Event.current.mousePosition;
            UnityEngine.Rect r = new UnityEngine.Rect(m.x + 20f, m.y + 24f, w + 24f, h + 18f);
            // The box sits below-right of the cursor, and flips to the left or above when it would
            // pass the screen edge minus 8 pixels.
            if (r.xMax > screenW - 8f)
            {
                r.x = m.x - r.width - 12f;
            }

            if (r.yMax > screenH - 8f)
            {
                r.y = m.y - r.height - 12f;
            }

            float appear = UnityEngine.Mathf.Clamp01((UnityEngine.Time.unscaledTime - _tooltipSince - 0.35f) / 0.15f);
            UnityEngine.Color prev = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(1f, 1f, 1f, appear);
            Draw(r, _tooltipBox);
            Label(new UnityEngine.Rect(r.x + 12f, r.y + 8f, w, h), _tooltip, SmallWrap, Text);
            UnityEngine.GUI.color = prev;
        }

        /// <summary>
        /// Earliest time another warning may be written; shared by all callers of LogOnce.
        /// </summary>
        private static float _nextLog;

        /// <summary>
        /// Writes at most one warning every 10 seconds across all callers. Exceptions raised inside
        /// that window are dropped without a trace, and only the exception message is kept.
        /// </summary>
        public static void LogOnce(string what, Exception ex)
        {
            if (UnityEngine.Time.unscaledTime < _nextLog)
            {
                return;
            }

            _nextLog = UnityEngine.Time.unscaledTime + 10f;
            Plugin.Log.LogWarning("Backpack: erro na interface (" + what + "): " + ex.Message);
        }
    }
}

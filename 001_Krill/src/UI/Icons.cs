/*
 * Produces the plugin's UI bitmaps and the document tab icon, keeping each one once it has been
 * built. Every icon property goes through Get or GetDisabledTwin. These check the shared _cache
 * first, then try a theme-matched embedded 32px PNG named through _pngKeyMap, and otherwise paint
 * a vector glyph into a 16px bitmap with one of the BuildX methods. Every builder draws on a
 * 100-unit design grid that the small drawing helpers scale by s. TabIcon takes its own path,
 * turning an embedded logo or the procedural glyph into a System.Drawing.Icon held in _tabIcon.
 * InvalidateCache resets both stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Eto.Drawing;
using Rhino.Display;

namespace Krill.UI
{
    public static class KrillIcons
    {
        private const int ToolbarSize = 16;
        private const int TabSize = 16;

        public static readonly Color AccentColor = Color.FromArgb(255, 80, 61, 255);
        public static readonly Color AccentColorLight = Color.FromArgb(255, 179, 170, 255);

        /// <summary>
        /// A new color is built on every read, so it follows the current ControlText; at 0.25 alpha
        /// it shows as a faint line in the text's hue.
        /// </summary>
        public static Color DividerColor => new Color(SystemColors.ControlText, 0.25f);

        /// <summary>
        /// Each property resolves its bitmap on every read: the first read builds it and later
        /// reads return the same cached instance, so all callers share one object and disposing it
        /// would affect every other user of that key.
        /// </summary>
        public static Bitmap AddSplat => Get("AddSplat", 16, BuildAddSplat);
        public static Bitmap ExportSplat => Get("ExportSplat", 16, BuildExportSplat);
        public static Bitmap AddCut => Get("AddCut", 16, BuildAddCut);
        public static Bitmap AddCrop => Get("AddCrop", 16, BuildAddCrop);
        /// <summary>
        /// GlobalCut and GlobalCrop reuse the AddCut and AddCrop builders for their vector
        /// fallback, but they keep their own cache keys and map to different PNG names, so they can
        /// look different when their PNGs load.
        /// </summary>
        public static Bitmap GlobalCut => Get("GlobalCut", 16, BuildAddCut);
        public static Bitmap GlobalCrop => Get("GlobalCrop", 16, BuildAddCrop);
        public static Bitmap Delete => Get("Delete", 16, BuildDelete);
        public static Bitmap Relink => Get("Relink", 16, BuildRelink);
        public static Bitmap Proxy => Get("Proxy", 16, BuildProxy);
        public static Bitmap EditMode => Get("EditMode", 16, BuildEditMode);
        public static Bitmap GlobalVolumeEdit => Get("GlobalVolumeEdit", 16, BuildGlobalVolumeEdit);
        public static Bitmap SplatEdit => Get("SplatEdit", 16, BuildSplatEdit);
        /// <summary>
        /// The disabled variant is faded from the SplatEdit PNG when that loads; otherwise its own
        /// builder draws it at reduced alpha.
        /// </summary>
        public static Bitmap SplatEditDisabled => GetDisabledTwin("SplatEditDisabled", "SplatEdit", BuildSplatEditDisabled);
        public static Bitmap EditBlock => Get("EditBlock", 16, BuildEditBlock);
        public static Bitmap Diagnostics => Get("Diagnostics", 16, BuildDiagnostics);
        public static Bitmap Info => Get("Info", 16, BuildInfo);
        public static Bitmap Shadow => Get("Shadow", 16, BuildShadow);
        public static Bitmap Appearance => Get("Appearance", 16, BuildAppearance);
        public static Bitmap MissingWarning => Get("MissingWarning", 16, BuildMissingWarning);
        public static Bitmap ViewportMask => Get("ViewportMask", 16, BuildViewportMask);

        // Object/container icons
        public static Bitmap Global => Get("Global", 16, BuildGlobalVolumeEdit);
        /// <summary>
        /// BlocksRoot and Container both fall back to BuildContainer, and Global falls back to the
        /// GlobalVolumeEdit glyph; these pairs differ only in the PNG each key maps to.
        /// </summary>
        public static Bitmap BlocksRoot => Get("BlocksRoot", 16, BuildContainer);
        public static Bitmap Container => Get("Container", 16, BuildContainer);
        public static Bitmap SplatObject => Get("SplatObject", 16, BuildSplatObject);
        public static Bitmap CutVolume => Get("CutVolume", 16, BuildCutVolume);
        public static Bitmap CropVolume => Get("CropVolume", 16, BuildCropVolume);
        public static Bitmap Visible => Get("Visible", 16, BuildVisible);
        public static Bitmap Hidden => Get("Hidden", 16, BuildHidden);
        /// <summary>
        /// Empty has no PNG mapping and its builder draws nothing, so it always yields a fully
        /// transparent 16px bitmap.
        /// </summary>
        public static Bitmap Empty => Get("Empty", 16, BuildEmpty);

        // ------------------------------------------------------------------------------
        // Document tab icon — loaded from the embedded logo asset and converted to a 32x32 Icon once
        // per session. Falls back to the procedural glyph when the asset can't load.
        // ------------------------------------------------------------------------------
        private static System.Drawing.Icon _tabIcon;
        /// <summary>
        /// Returns the cached icon or builds it. The 1024px logo is tried first, then the 32px
        /// logo, then the procedural glyph. Whichever loads is round-tripped through a PNG stream
        /// into a System.Drawing bitmap, so BuildIconFrom32bppArgb can scale it to 32×32. If that
        /// conversion throws, _tabIcon stays null and the next read starts over.
        /// </summary>
        public static System.Drawing.Icon TabIcon
        {
            get
            {
                if (_tabIcon != null) return _tabIcon;
                // Resources are matched by name suffix, so the assembly's namespace prefix does
                // not matter; RenderTabBitmap never returns null, so src is always set.
                Eto.Drawing.Bitmap src = LoadResourcePngBySuffix(".Logo.Icon_LogoKrill_1024.png")
                                         ?? LoadResourcePngBySuffix(".Logo.Icon_LogoKrill_32px.png")
                                         ?? RenderTabBitmap(32);
                using (var ms = new System.IO.MemoryStream())
                {
                    src.Save(ms, Eto.Drawing.ImageFormat.Png);
                    // Save leaves the position at the end of the stream, so it must be rewound
                    // before System.Drawing.Bitmap reads the PNG back.
                    ms.Position = 0;
                    try
                    {
                        using (var bmp = new System.Drawing.Bitmap(ms))
                            _tabIcon = BuildIconFrom32bppArgb(bmp, 32);
                    }
                    catch { _tabIcon = null; }
                    return _tabIcon;
                }
            }
        }

        // Wraps a PNG-encoded bitmap in a single-entry .ico container.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static System.Drawing.Icon BuildIconFrom32bppArgb(System.Drawing.Bitmap source, int size)
        {
            // Normalise to 32bppArgb first so the downsample keeps the alpha channel intact.
            using var resized = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(resized))
            {
                // High-quality bicubic sampling matters most when the source is the 1024px logo,
                // which shrinks by a factor of 32 here.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                // The background is cleared to transparent before drawing; DrawImage then
                // stretches the whole source to size×size whatever its aspect ratio.
                g.Clear(System.Drawing.Color.Transparent);
                g.DrawImage(source, new System.Drawing.Rectangle(0, 0, size, size));
            }

            // Encode the final bitmap as a PNG blob, then wrap it inside a 22-byte ICO header whose
            // single directory entry contains the PNG payload byte-for-byte.
            using var png = new System.IO.MemoryStream();
            resized.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            // payload holds the complete PNG file, and its length goes into the directory entry
            // below.
            byte[] payload = png.ToArray();

            using var ico = new System.IO.MemoryStream();
            // leaveOpen keeps ico usable after the writer is disposed; disposing the writer at the
            // end of this block flushes every header byte into the stream before it is rewound.
            using (var w = new System.IO.BinaryWriter(ico, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                // ICONDIR (6 bytes)
                w.Write((ushort)0);      // reserved
                w.Write((ushort)1);      // type = 1 (icon)
                w.Write((ushort)1);      // count = 1
                // ICONDIRENTRY (16 bytes)
                w.Write((byte)(size >= 256 ? 0 : size));  // width (0 = 256)
                w.Write((byte)(size >= 256 ? 0 : size));  // height
                w.Write((byte)0);        // color count (0 = >=256 colors)
                w.Write((byte)0);        // reserved
                w.Write((ushort)1);      // planes
                w.Write((ushort)32);     // bit count
                w.Write((uint)payload.Length); // byte length of the data
                // 6 bytes of ICONDIR plus 16 bytes for the single ICONDIRENTRY place the PNG data
                // at offset 22, directly after the header.
                w.Write((uint)22);       // offset from the start of the .ico buffer
                w.Write(payload);
            }
            ico.Position = 0;
            // The Icon constructor reads the container from the rewound stream and asks for the
            // size×size image held in its single entry.
            return new System.Drawing.Icon(ico, size, size);
        }

        /// <summary>
        /// Fallback procedural tab icon — the stroke glyph (vertical bar plus two diagonal arms)
        /// painted in near-white.
        /// </summary>
        private static Bitmap RenderTabBitmap(int size)
        {
            // Components are 0–1 floats, and three equal channels give an opaque light gray.
            var color = new Color(0.9019608f, 0.9019608f, 0.9019608f, 1f);
            var size32 = new Bitmap(size, size, PixelFormat.Format32bppRgba);
            using (var g = new Graphics(size32))
            {
                g.AntiAlias = true;
                g.Clear(Colors.Transparent);
                // size/100 maps the glyph's 100-unit grid onto the bitmap, so at 32px the scale is
                // 0.32 and the bar at x 26 lands at 8.32px.
                BuildKrillTab(g, size / 100f, color);
            }
            return size32;
        }

        /// <summary>
        /// Drops every cached bitmap and disposes the tab icon, so the next read of any property
        /// rebuilds it, picking the PNG folder and stroke color from whatever system colors are
        /// current then.
        /// </summary>
        public static void InvalidateCache()
        {
            _cache.Clear();
            _tabIcon?.Dispose();
            _tabIcon = null;
        }

        /// <summary>
        /// Keyed by each property's own key string, so two properties that share a builder still
        /// get separate entries.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, Bitmap> _cache = new System.Collections.Generic.Dictionary<string, Bitmap>();

        // Maps the icon key onto the source PNG name.
        // Keys without a mapping fall through to the vector `BuildX` builder below.
        private static readonly System.Collections.Generic.Dictionary<string, string> _pngKeyMap = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["AddSplat"]          = "AddSplat",
            ["ExportSplat"]       = "ExportSplat",
            ["AddCut"]            = "AddCutVolume",
            ["AddCrop"]           = "AddCropVolume",
            ["GlobalCut"]         = "GlobalCutVolume",
            ["GlobalCrop"]        = "GlobalCropVolume",
            ["Delete"]            = "Delete",
            ["Relink"]            = "Relink",
            ["Proxy"]             = "Proxy",
            ["GlobalVolumeEdit"]  = "GlobalVolumeEdit",
            ["Diagnostics"]       = "Diagnostics",
            ["Info"]              = "Info",
            ["Container"]         = "KrillBlock",
            ["Global"]            = "Global",
            ["BlocksRoot"]        = "KrillBlocks",
            ["SplatObject"]       = "SplatObject",
            ["CutVolume"]         = "CutVolume",
            ["CropVolume"]        = "CropVolume",
            ["Visible"]           = "Show",
            ["Hidden"]            = "Hide",
            ["SplatEdit"]         = "SplatEdit",
            ["Appearance"]        = "Appearance",
            ["Shadow"]            = "Shadow",
        };

        /// <summary>
        /// Optional per-key shrink factor for PNG icons. Get and GetDisabledTwin apply it only when
        /// the value lies strictly between 0 and 1, so a key with no entry, or with 1 or more,
        /// keeps its PNG at full size.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> _iconScaleMap = new System.Collections.Generic.Dictionary<string, float>(System.StringComparer.Ordinal);

        /// <summary>
        /// Resolves an icon in three steps and caches the result under key. A cache hit returns at
        /// once. Otherwise a mapped, loadable PNG is returned, shrunk first if _iconScaleMap asks
        /// for it. Otherwise build paints onto a transparent size×size bitmap. The PNG path loads
        /// resources named _32px, while the vector path produces size pixels, which is 16 for every
        /// caller here.
        /// </summary>
        private static Bitmap Get(string key, int size, Action<Graphics, float, Color> build)
        {
            if (_cache.TryGetValue(key, out var bmp)) return bmp;

            // PNG-first path when a source PNG is mapped for this key and loadable.
            if (_pngKeyMap.TryGetValue(key, out var pngBase))
            {
                var png = LoadThemePng(pngBase);
                if (png != null)
                {
                    // With a factor of 0.75, for example, CenterScalePng draws the PNG at 24px
                    // inside a 32px canvas.
                    if (_iconScaleMap.TryGetValue(key, out var _iconScale) && _iconScale > 0f && _iconScale < 1f)
                        png = CenterScalePng(png, _iconScale);
                    _cache[key] = png;
                    return png;
                }
            }

            // Vector fallback when no PNG is mapped or embedded.
            var color = PickStrokeColor();
            var bmpFallback = new Bitmap(size, size, PixelFormat.Format32bppRgba);
            using (var g = new Graphics(bmpFallback))
            {
                g.AntiAlias = true;
                g.Clear(Colors.Transparent);
                // s = size/100, so at 16px every design coordinate is multiplied by 0.16: a point
                // at (40, 22) lands at (6.4, 3.52) pixels, and a stroke width of 8 becomes 1.28px.
                build(g, size / 100f, color);
            }
            // Vector bitmaps are cached too, so the stroke color sampled from PickStrokeColor
            // stays fixed until InvalidateCache runs.
            _cache[key] = bmpFallback;
            return bmpFallback;
        }

        /// <summary>
        /// Returns a variant of an icon with reduced opacity.
        /// </summary>
        private static Bitmap GetDisabledTwin(string key, string sourceKey, Action<Graphics, float, Color> vectorFallback)
        {
            // Looks up the PNG through sourceKey but caches under key, so the faded copy and the
            // normal icon are separate entries; the PNG is scaled the same way as in Get before it
            // is faded.
            if (_cache.TryGetValue(key, out var bmp)) return bmp;
            if (_pngKeyMap.TryGetValue(sourceKey, out var pngBase))
            {
                var src = LoadThemePng(pngBase);
                if (src != null)
                {
                    if (_iconScaleMap.TryGetValue(sourceKey, out var _iconScale) && _iconScale > 0f && _iconScale < 1f)
                        src = CenterScalePng(src, _iconScale);
                    var faded = FadeBitmap(src, 0.35f);
                    // src comes from a fresh load, not from the cached normal icon, so disposing
                    // it once FadeBitmap has copied it leaves the normal SplatEdit bitmap
                    // untouched.
                    src.Dispose();
                    _cache[key] = faded;
                    return faded;
                }
            }
            // Without a loadable PNG this falls back to Get under the twin's own key; for
            // SplatEditDisabled that key has no PNG mapping, so the vector builder draws it, and
            // that builder already lowers the alpha.
            return Get(key, 16, vectorFallback);
        }

        /// <summary>Returns a copy of <paramref name="source"/> with every pixel's alpha multiplied by <paramref name="alpha"/>.</summary>
        private static Bitmap FadeBitmap(Bitmap source, float alpha)
        {
            // Works pixel by pixel on locked data, keeping RGB and scaling only alpha. With alpha
            // 0.35 an opaque pixel ends at 0.35 and a pixel at 0.5 ends at 0.175, while fully
            // transparent pixels stay transparent.
            var copy = new Bitmap(source.Size.Width, source.Size.Height, PixelFormat.Format32bppRgba);
            using (var srcData = source.Lock())
            using (var dstData = copy.Lock())
            {
                for (int y = 0; y < source.Size.Height; y++)
                    for (int x = 0; x < source.Size.Width; x++)
                    {
                        var pix = srcData.GetPixel(x, y);
                        dstData.SetPixel(x, y, new Color(pix, pix.A * alpha));
                    }
            }
            return copy;
        }

        /// <summary>
        /// Loads the 32px PNG for <paramref name="baseName"/> from the "Light" or "Dark" resource folder,
        /// chosen from Eto.Drawing.SystemColors.ControlText. Falls back to the "Dark" folder.
        /// </summary>
        private static Bitmap LoadThemePng(string baseName)
        {
            // The brightness of the text color decides the folder. An average channel value above
            // 0.5 means light text, which is treated as a dark UI and loads from the Light folder.
            // White text (1, 1, 1) averages 1 and picks Light; black text averages 0 and picks
            // Dark. Any failure reading the system color picks Dark.
            bool darkTheme;
            try
            {
                Eto.Drawing.Color c = Eto.Drawing.SystemColors.ControlText;
                float avg = (c.R + c.G + c.B) / 3f;
                darkTheme = avg > 0.5f;
            }
            catch { darkTheme = false; }

            string folder = darkTheme ? "Light" : "Dark";
            var chosen = LoadResourcePngBySuffix($".{folder}.{baseName}_32px.png");
            // Only a missing Light icon retries in Dark; a missing Dark icon returns null, which
            // sends Get on to its vector builder.
            if (chosen == null && folder != "Dark")
            {
                chosen = LoadResourcePngBySuffix($".Dark.{baseName}_32px.png");
            }
            return chosen;
        }

        /// <summary>
        /// Draw <paramref name="source"/> into a new 32×32 bitmap at <paramref name="scale"/> of its natural size,
        /// centered.
        /// </summary>
        private static Bitmap CenterScalePng(Bitmap source, float scale)
        {
            try
            {
                // The canvas is always 32×32. A scale of 0.75 gives target round(24) = 24 and
                // offset (32 - 24) / 2 = 4, so the image covers pixels 4 to 27 on each axis.
                // Math.Max stops a very small scale from producing a zero-size draw.
                int target = Math.Max(1, (int)Math.Round(32 * scale));
                int offset = (32 - target) / 2;
                var resampled = new Bitmap(32, 32, PixelFormat.Format32bppRgba);
                using (var gfx = new Graphics(resampled))
                {
                    gfx.AntiAlias = true;
                    gfx.ImageInterpolation = ImageInterpolation.High;
                    gfx.Clear(Colors.Transparent);
                    gfx.DrawImage(source, offset, offset, target, target);
                }
                // The source is disposed only after the draw succeeds; if anything throws, the
                // original bitmap is returned unscaled and undisposed, so the caller always
                // receives a live bitmap.
                source.Dispose();
                return resampled;
            }
            catch
            {
                return source;
            }
        }

        /// <summary>Loads an embedded PNG resource whose manifest name ends with <paramref name="resourceNameSuffix"/>.</summary>
        private static Bitmap LoadResourcePngBySuffix(string resourceNameSuffix)
        {
            // Scans manifest names in order and takes the first one ending with the suffix,
            // compared ordinally, so case matters. A missing resource and any exception while
            // loading both return null, so callers treat them alike.
            try
            {
                var assembly = typeof(KrillIcons).Assembly;
                string foundName = null;
                foreach (var n in assembly.GetManifestResourceNames())
                {
                    if (n.EndsWith(resourceNameSuffix, StringComparison.Ordinal))
                    {
                        foundName = n;
                        break;
                    }
                }
                if (foundName == null) return null;
                using var s = assembly.GetManifestResourceStream(foundName);
                if (s == null) return null;
                return new Bitmap(s);
            }
            catch { return null; }
        }

        /// <summary>
        /// If SystemColors cannot be read, the glyphs are drawn in an opaque light gray instead.
        /// </summary>
        private static Color PickStrokeColor()
        {
            try { return SystemColors.ControlText; }
            catch { return new Color(0.8627451f, 0.8627451f, 0.8627451f, 1f); }
        }

        /// <summary>
        /// Width is given in design units and scaled by s, so 8 units at 16px is 1.28px; round
        /// joins and caps soften the corners of these tiny paths.
        /// </summary>
        private static Pen Stroke(Color c, float s, float widthVb)
        {
            return new Pen(c, widthVb * s)
            {
                LineJoin = PenLineJoin.Round,
                LineCap = PenLineCap.Round
            };
        }

        private static void Line(Graphics g, Pen p, float s, float x1, float y1, float x2, float y2)
        {
            g.DrawLine(p, x1 * s, y1 * s, x2 * s, y2 * s);
        }

        /// <summary>
        /// Converts centre and radii into the bounding box DrawEllipse expects: centre (50, 50)
        /// with radii 38 and 20 becomes a box at (12, 30) sized 76 by 40, before scaling.
        /// </summary>
        private static void StrokeEllipse(Graphics g, Pen p, float s, float cx, float cy, float rx, float ry)
        {
            g.DrawEllipse(p, (cx - rx) * s, (cy - ry) * s, 2f * rx * s, 2f * ry * s);
        }

        /// <summary>
        /// Fills without a pen, so the dot's size is exactly its diameter: radius 4 at 16px is
        /// 1.28px across.
        /// </summary>
        private static void FillCircle(Graphics g, Color c, float s, float cx, float cy, float r)
        {
            g.FillEllipse(c, (cx - r) * s, (cy - r) * s, 2f * r * s, 2f * r * s);
        }

        /// <summary>
        /// x, y is the top-left corner and w, h the extent, all in design units.
        /// </summary>
        private static void StrokeRect(Graphics g, Pen p, float s, float x, float y, float w, float h)
        {
            g.DrawRectangle(p, x * s, y * s, w * s, h * s);
        }

        // ------------------------------------------------------------------------------
        // Action-button icons
        // ------------------------------------------------------------------------------

        private static void BuildDelete(Graphics g, float s, Color color)
        {
            // Draws the lid handle, the lid line, then a tapered bin body and three ribs. The body
            // path is not closed, so its open top sits under the lid line at y 26.
            var pen = Stroke(color, s, 8f);
            Line(g, pen, s, 40, 22, 40, 14);
            Line(g, pen, s, 40, 14, 60, 14);
            Line(g, pen, s, 60, 14, 60, 22);
            Line(g, pen, s, 18, 26, 82, 26);
            var body = new GraphicsPath();
            body.MoveTo(28 * s, 32 * s);
            body.LineTo(32 * s, 88 * s);
            body.LineTo(68 * s, 88 * s);
            body.LineTo(72 * s, 32 * s);
            g.DrawPath(pen, body);
            Line(g, pen, s, 42, 42, 42, 78);
            Line(g, pen, s, 50, 42, 50, 78);
            Line(g, pen, s, 58, 42, 58, 78);
        }

        /// <summary>
        /// Draws two brackets facing each other, short stubs at y 50 that leave a gap between x 34
        /// and 66, and two slanted strokes above and below that gap.
        /// </summary>
        private static void BuildRelink(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 8f);
            var left = new GraphicsPath();
            left.MoveTo(24 * s, 38 * s);
            left.LineTo(12 * s, 38 * s);
            left.LineTo(12 * s, 62 * s);
            left.LineTo(24 * s, 62 * s);
            g.DrawPath(pen, left);
            var right = new GraphicsPath();
            right.MoveTo(76 * s, 38 * s);
            right.LineTo(88 * s, 38 * s);
            right.LineTo(88 * s, 62 * s);
            right.LineTo(76 * s, 62 * s);
            g.DrawPath(pen, right);
            Line(g, pen, s, 42, 30, 58, 22);
            Line(g, pen, s, 42, 70, 58, 78);
            Line(g, pen, s, 24, 50, 34, 50);
            Line(g, pen, s, 66, 50, 76, 50);
        }

        /// <summary>
        /// The blade path returns to its start to close the outline; the stroke from (22, 68) to
        /// (32, 78) marks off the tip, and a second crosswise stroke sits near the upper end.
        /// </summary>
        private static void BuildEditMode(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 8f);
            var blade = new GraphicsPath();
            blade.MoveTo(72 * s, 18 * s);
            blade.LineTo(82 * s, 28 * s);
            blade.LineTo(32 * s, 78 * s);
            blade.LineTo(18 * s, 82 * s);
            blade.LineTo(22 * s, 68 * s);
            blade.LineTo(72 * s, 18 * s);
            g.DrawPath(pen, blade);
            Line(g, pen, s, 22, 68, 32, 78);
            Line(g, pen, s, 62, 28, 72, 38);
        }

        /// <summary>
        /// The triangle closes by returning to its apex, and a vertical stroke over a filled dot
        /// forms an exclamation mark inside it.
        /// </summary>
        private static void BuildMissingWarning(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 8f);
            var tri = new GraphicsPath();
            tri.MoveTo(50 * s, 14 * s);
            tri.LineTo(90 * s, 84 * s);
            tri.LineTo(10 * s, 84 * s);
            tri.LineTo(50 * s, 14 * s);
            g.DrawPath(pen, tri);
            Line(g, pen, s, 50, 40, 50, 62);
            FillCircle(g, color, s, 50, 74, 4f);
        }

        /// <summary>
        /// Draws a screen rectangle with two text-like lines, then a stem and a base below it.
        /// </summary>
        private static void BuildViewportMask(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 8f);
            StrokeRect(g, pen, s, 12, 20, 76, 52);
            Line(g, pen, s, 24, 40, 44, 40);
            Line(g, pen, s, 24, 52, 56, 52);
            Line(g, pen, s, 50, 72, 50, 84);
            Line(g, pen, s, 30, 88, 70, 88);
        }

        private static void BuildProxy(Graphics g, float s, Color color)
        {
            // Dashed square with a scatter of small solid dots inside.
            var pen = new Pen(color, 6f * s) { LineJoin = PenLineJoin.Round, LineCap = PenLineCap.Round, DashStyle = new DashStyle(0, new float[] { 2f, 1.5f }) };
            // The pen is built directly rather than through Stroke so a dash pattern can be set;
            // its 6-unit width still scales by s.
            StrokeRect(g, pen, s, 14, 14, 72, 72);

            var pts = new (float x, float y)[] {
                (30, 34), (44, 28), (60, 36), (72, 48),
                (34, 52), (50, 60), (64, 68),
                (28, 70), (44, 76)
            };
            // Nine dots of radius 3.5, each about 1.12px across at 16px.
            foreach (var (px, py) in pts) FillCircle(g, color, s, px, py, 3.5f);
        }

        /// <summary>
        /// Draws a board rectangle, a smaller rectangle across its top edge, and three text lines,
        /// the last one shorter.
        /// </summary>
        private static void BuildDiagnostics(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 8f);
            StrokeRect(g, pen, s, 20, 20, 60, 70);
            StrokeRect(g, pen, s, 38, 10, 24, 14);
            Line(g, pen, s, 32, 44, 68, 44);
            Line(g, pen, s, 32, 58, 68, 58);
            Line(g, pen, s, 32, 72, 54, 72);
        }

        /// <summary>
        /// The ring uses a 7-unit pen while the stem gets a separate 10-unit pen, so the stem reads
        /// heavier than the circle.
        /// </summary>
        private static void BuildInfo(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 7f);
            StrokeEllipse(g, pen, s, 50, 50, 38, 38);
            FillCircle(g, color, s, 50, 30, 5f);
            var stem = Stroke(color, s, 10f);
            Line(g, stem, s, 50, 44, 50, 72);
        }

        // Three horizontal bars, each with a knob dot on it.
        private static void BuildAppearance(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 7f);
            Line(g, pen, s, 22, 32, 78, 32);
            Line(g, pen, s, 22, 50, 78, 50);
            Line(g, pen, s, 22, 68, 78, 68);
            FillCircle(g, color, s, 38, 32, 6f);
            FillCircle(g, color, s, 64, 50, 6f);
            FillCircle(g, color, s, 46, 68, 6f);
        }

        /// <summary>
        /// The ground ellipse is filled first at 0.35 alpha so the outlined circle drawn afterwards
        /// sits on top of it; a thinner 5-unit stroke then marks the circle's upper left.
        /// </summary>
        private static void BuildShadow(Graphics g, float s, Color color)
        {
            var ellipseColor = new Color(color, 0.35f);
            g.FillEllipse(ellipseColor, 20 * s, 71 * s, 60 * s, 14 * s);
            var pen = Stroke(color, s, 8f);
            StrokeEllipse(g, pen, s, 48, 40, 26, 26);
            var tiltPen = Stroke(color, s, 5f);
            Line(g, tiltPen, s, 36, 30, 44, 26);
        }

        /// <summary>
        /// The narrow ellipse, 12 units across and 30 tall, forms the meridian; the pencil path is
        /// identical to the one in BuildEditBlock.
        /// </summary>
        private static void BuildGlobalVolumeEdit(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 6f);
            // Sphere: outline + equator + meridian.
            StrokeEllipse(g, pen, s, 40, 54, 30, 30);
            Line(g, pen, s, 10, 54, 70, 54);
            StrokeEllipse(g, pen, s, 40, 54, 12, 30);
            // Pencil drawn in the upper-right.
            var pencil = new GraphicsPath();
            pencil.MoveTo(76 * s, 14 * s);
            pencil.LineTo(90 * s, 28 * s);
            pencil.LineTo(62 * s, 56 * s);
            pencil.LineTo(52 * s, 58 * s);
            pencil.LineTo(54 * s, 48 * s);
            pencil.LineTo(76 * s, 14 * s);
            g.DrawPath(pen, pencil);
            Line(g, pen, s, 54, 48, 62, 56);
        }

        /// <summary>
        /// The cube is drawn in oblique view, with its back edges offset by (+12, −12) from the
        /// front face, and it shares its pencil path with BuildGlobalVolumeEdit.
        /// </summary>
        private static void BuildEditBlock(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 6f);
            // Cube: front face + top + right edge.
            StrokeRect(g, pen, s, 14, 48, 40, 38);
            Line(g, pen, s, 14, 48, 26, 36);
            Line(g, pen, s, 26, 36, 66, 36);
            Line(g, pen, s, 66, 36, 54, 48);
            Line(g, pen, s, 66, 36, 66, 74);
            Line(g, pen, s, 54, 86, 66, 74);
            // Pencil.
            var pencil = new GraphicsPath();
            pencil.MoveTo(76 * s, 14 * s);
            pencil.LineTo(90 * s, 28 * s);
            pencil.LineTo(62 * s, 56 * s);
            pencil.LineTo(52 * s, 58 * s);
            pencil.LineTo(54 * s, 48 * s);
            pencil.LineTo(76 * s, 14 * s);
            g.DrawPath(pen, pencil);
            Line(g, pen, s, 54, 48, 62, 56);
        }

        /// <summary>
        /// Three flattened ellipses in the lower left form the shared base of BuildSplatEdit and
        /// BuildExportSplat as well; each adds its own upper-right mark, here a plus drawn with the
        /// heavier 10-unit pen.
        /// </summary>
        private static void BuildAddSplat(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 6f);
            StrokeEllipse(g, pen, s, 34, 70, 12, 6);
            StrokeEllipse(g, pen, s, 54, 62, 10, 5);
            StrokeEllipse(g, pen, s, 40, 84, 7, 3.5f);
            var plus = Stroke(color, s, 10f);
            Line(g, plus, s, 78, 18, 78, 42);
            Line(g, plus, s, 66, 30, 90, 30);
        }

        private static void BuildSplatEdit(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 6f);
            StrokeEllipse(g, pen, s, 34, 70, 12, 6);
            StrokeEllipse(g, pen, s, 54, 62, 10, 5);
            StrokeEllipse(g, pen, s, 40, 84, 7, 3.5f);
            // Square + center dot indicate active edit region.
            var sq = Stroke(color, s, 7f);
            StrokeRect(g, sq, s, 58, 12, 36, 34);
            FillCircle(g, color, s, 76, 29, 7);
        }

        /// <summary>
        /// Reuses the SplatEdit drawing with the color's alpha set to 0.35, so this vector disabled
        /// state matches the 0.35 fade that GetDisabledTwin applies to the PNG.
        /// </summary>
        private static void BuildSplatEditDisabled(Graphics g, float s, Color color)
        {
            BuildSplatEdit(g, s, new Color(color, 0.35f));
        }

        /// <summary>
        /// The upward arrow is a shaft plus two head strokes that meet at (78, 18).
        /// </summary>
        private static void BuildExportSplat(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 6f);
            StrokeEllipse(g, pen, s, 34, 70, 12, 6);
            StrokeEllipse(g, pen, s, 54, 62, 10, 5);
            StrokeEllipse(g, pen, s, 40, 84, 7, 3.5f);
            var arrow = Stroke(color, s, 10f);
            Line(g, arrow, s, 78, 18, 78, 42);
            Line(g, arrow, s, 78, 18, 70, 26);
            Line(g, arrow, s, 78, 18, 86, 26);
        }

        /// <summary>
        /// Draws a box in oblique view, made of the front rectangle, three receding edges and the
        /// back top and right edges, with a plus mark in the corner.
        /// </summary>
        private static void BuildAddCut(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 6f);
            StrokeRect(g, pen, s, 16, 50, 40, 36);
            Line(g, pen, s, 16, 50, 28, 38);
            Line(g, pen, s, 56, 50, 68, 38);
            Line(g, pen, s, 56, 86, 68, 74);
            Line(g, pen, s, 28, 38, 68, 38);
            Line(g, pen, s, 68, 38, 68, 74);
            var plus = Stroke(color, s, 10f);
            Line(g, plus, s, 82, 16, 82, 40);
            Line(g, plus, s, 70, 28, 94, 28);
        }

        /// <summary>
        /// Same box as BuildAddCut but drawn with the dashed pen; the plus keeps a solid Stroke pen
        /// so it stays legible.
        /// </summary>
        private static void BuildAddCrop(Graphics g, float s, Color color)
        {
            var pen = new Pen(color, 6f * s) { LineJoin = PenLineJoin.Round, LineCap = PenLineCap.Round, DashStyle = new DashStyle(0, new float[] { 2f, 1.5f }) };
            StrokeRect(g, pen, s, 16, 50, 40, 36);
            Line(g, pen, s, 16, 50, 28, 38);
            Line(g, pen, s, 56, 50, 68, 38);
            Line(g, pen, s, 56, 86, 68, 74);
            Line(g, pen, s, 28, 38, 68, 38);
            Line(g, pen, s, 68, 38, 68, 74);
            var plus = Stroke(color, s, 10f);
            Line(g, plus, s, 82, 16, 82, 40);
            Line(g, plus, s, 70, 28, 94, 28);
        }

        /// <summary>
        /// Used only by RenderTabBitmap; its 12-unit stroke is heavier than any toolbar glyph's.
        /// </summary>
        private static void BuildKrillTab(Graphics g, float s, Color color)
        {
            // Logo glyph: a vertical bar plus two arms meeting it at its midpoint.
            var pen = Stroke(color, s, 12f);
            Line(g, pen, s, 26, 14, 26, 86);
            Line(g, pen, s, 26, 50, 74, 14);
            Line(g, pen, s, 26, 50, 74, 86);
        }

        /// <summary>
        /// The box path is open at the top, and the lid ellipse centred at x 46 with radius 30
        /// spans x 16 to 76, meeting the path's two upper corners.
        /// </summary>
        private static void BuildContainer(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 7f);
            // Trapezoidal box (wider at top, narrower at bottom).
            var box = new GraphicsPath();
            box.MoveTo(16 * s, 38 * s);
            box.LineTo(20 * s, 86 * s);
            box.LineTo(72 * s, 86 * s);
            box.LineTo(76 * s, 38 * s);
            g.DrawPath(pen, box);
            // Ellipse lid.
            StrokeEllipse(g, pen, s, 46, 38, 30, 5);
            // Three tiny dots inside.
            FillCircle(g, color, s, 30, 48, 3);
            FillCircle(g, color, s, 46, 44, 3);
            FillCircle(g, color, s, 60, 48, 3);
        }

        /// <summary>
        /// Five ellipses drawn with a thin 3-unit pen, about 0.48px at 16px.
        /// </summary>
        private static void BuildSplatObject(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 3f);
            StrokeEllipse(g, pen, s, 32, 40, 14, 7);
            StrokeEllipse(g, pen, s, 58, 48, 12, 6);
            StrokeEllipse(g, pen, s, 40, 72, 16, 7);
            StrokeEllipse(g, pen, s, 70, 66, 10, 5);
            StrokeEllipse(g, pen, s, 22, 62, 8, 4);
        }

        /// <summary>
        /// A solid cube with three dots inside its front face; BuildCropVolume draws the same
        /// geometry with a dashed outline.
        /// </summary>
        private static void BuildCutVolume(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 6f);
            // Isometric cube.
            DrawIsometricCube(g, pen, s);
            // Three dots inside.
            FillCircle(g, color, s, 28, 58, 3);
            FillCircle(g, color, s, 44, 64, 3);
            FillCircle(g, color, s, 38, 76, 3);
        }

        private static void BuildCropVolume(Graphics g, float s, Color color)
        {
            var pen = new Pen(color, 6f * s) { LineJoin = PenLineJoin.Round, LineCap = PenLineCap.Round, DashStyle = new DashStyle(0, new float[] { 2f, 1.5f }) };
            DrawIsometricCube(g, pen, s);
            FillCircle(g, color, s, 28, 58, 3);
            FillCircle(g, color, s, 44, 64, 3);
            FillCircle(g, color, s, 38, 76, 3);
        }

        private static void BuildEmpty(Graphics g, float s, Color color)
        {
            // Intentionally blank — no glyph for the generic Empty case.
        }

        /// <summary>
        /// An almond outline, an iris ring and a filled pupil, all centred at (50, 50).
        /// </summary>
        private static void BuildVisible(Graphics g, float s, Color color)
        {
            var pen = Stroke(color, s, 7f);
            StrokeEllipse(g, pen, s, 50, 50, 38, 20);
            StrokeEllipse(g, pen, s, 50, 50, 11, 11);
            FillCircle(g, color, s, 50, 50, 4);
        }

        /// <summary>
        /// The eye ellipses use the color's RGB at a fixed 0.45 alpha, replacing whatever alpha it
        /// had, while the diagonal strike stays at full strength on top.
        /// </summary>
        private static void BuildHidden(Graphics g, float s, Color color)
        {
            var pen = new Pen(new Color(color.R, color.G, color.B, 0.45f), 6f * s) { LineJoin = PenLineJoin.Round, LineCap = PenLineCap.Round };
            StrokeEllipse(g, pen, s, 50, 50, 38, 20);
            StrokeEllipse(g, pen, s, 50, 50, 11, 11);
            var strike = Stroke(color, s, 9f);
            Line(g, strike, s, 18, 82, 82, 18);
        }

        /// <summary>
        /// The front face spans x 14–62 and y 40–86, and the back edges are offset by (+14, −14),
        /// so corner (14, 40) joins (28, 26). The caller supplies the pen, which lets the same
        /// geometry serve both the solid and the dashed volume icons.
        /// </summary>
        private static void DrawIsometricCube(Graphics g, Pen pen, float s)
        {
            StrokeRect(g, pen, s, 14, 40, 48, 46);
            Line(g, pen, s, 14, 40, 28, 26);
            Line(g, pen, s, 28, 26, 76, 26);
            Line(g, pen, s, 76, 26, 62, 40);
            Line(g, pen, s, 76, 26, 76, 72);
            Line(g, pen, s, 62, 86, 76, 72);
        }
    }
}

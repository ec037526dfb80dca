using System;
using System.Collections.Generic;
using Rhino.Display;
using Clipping;
using App.Resources;
using Krill.Diagnostics;
using Licensing;

namespace App.Mathematics
{
    // Per-viewport depth cache: copies the viewport's depth buffer into an
    // offscreen depth texture and blits it back once.
    internal static class FrameCache
    {
        private const uint GL_UNSIGNED_INT = 5125u;
        private const uint GL_TEXTURE_2D = 3553u;
        private const int GL_DEPTH_COMPONENT24 = 33190;
        private const uint GL_DEPTH_COMPONENT = 6402u;
        private const uint GL_TEXTURE_MIN_FILTER = 10241u;
        private const uint GL_TEXTURE_MAG_FILTER = 10240u;
        private const uint GL_TEXTURE_WRAP_S = 10242u;
        private const uint GL_TEXTURE_WRAP_T = 10243u;
        private const int GL_NEAREST_PARAM = 9728;
        private const int GL_CLAMP_TO_EDGE = 33071;
        private const uint GL_FRAMEBUFFER = 36160u;
        private const uint GL_READ_FRAMEBUFFER = 36008u;
        private const uint GL_DRAW_FRAMEBUFFER = 36009u;
        private const uint GL_READ_FRAMEBUFFER_BINDING = 36010u;
        private const uint GL_DRAW_FRAMEBUFFER_BINDING = 36006u;
        private const uint GL_DEPTH_ATTACHMENT = 36096u;
        private const uint GL_FRAMEBUFFER_COMPLETE = 36053u;
        private const uint GL_SAMPLES = 32937u;
        private const uint GL_NONE = 0u;
        private const uint GL_DEPTH_BUFFER_BIT = 256u;
        private const uint GL_NEAREST = 9728u;

        private sealed class CachedFrame
        {
            public uint TextureId;
            public uint FramebufferId;
            public int Width;
            public int Height;
            public bool IsValid;
            public uint PreviousFramebufferId;
            public bool IsMultisampled;
        }

        private static readonly Dictionary<Guid, CachedFrame> PerViewport
            = new Dictionary<Guid, CachedFrame>();
        private static bool _loggedMissingContext = false;
        private static bool _loggedDimensionSkip = false;
        private static bool _loggedPartialFailure = false;

        public static void RenderFrameToCache(DrawEventArgs e)
        {
            int cw;
            int ch;
            Guid viewportId;
            CachedFrame existing;
            uint bindingRead;
            uint bindingDraw;

            if (e?.Viewport == null || e.Display == null)
            {
                if (!_loggedMissingContext)
                {
                    _loggedMissingContext = true;
                    KrillLogger.Info(StringTable.MissingViewportPrefix() + (e?.Viewport != null) + StringTable.MissingDisplayLabel() + (e?.Display != null));
                }
                return;
            }

            try { GlLoader.Load(); } catch (Exception ex) { KrillLogger.Warn("OpenGLGBufferManager.Rebuild skipping. Loader init failed: " + ex.Message); return; }

            cw = e.Display.FrameSize.Width;
            ch = e.Display.FrameSize.Height;

            if (cw <= 0 || ch <= 0)
            {
                if (!_loggedDimensionSkip)
                {
                    _loggedDimensionSkip = true;
                    KrillLogger.Info("OpenGLGBufferManager.Rebuild skipping due to non-positive dimensions. FrameSize=" + cw + "x" + ch + " Viewport.Size=" + e.Viewport.Size.Width + "x" + e.Viewport.Size.Height);
                }
                return;
            }

            viewportId = e.Viewport.Id;
            if (!PerViewport.TryGetValue(viewportId, out existing) || existing.Width != cw || existing.Height != ch)
            {
                if (existing != null) Destroy(existing);
                existing = CreateFrame(cw, ch);
                if (existing == null)
                {
                    if (!_loggedPartialFailure)
                    {
                        _loggedPartialFailure = true;
                        KrillLogger.Warn("OpenGLGBufferManager.Rebuild could not create G-buffer. Size=" + cw + "x" + ch + " LastError=0x" + GlLoader.GetError().ToString("X"));
                    }
                    return;
                }
                PerViewport[viewportId] = existing;
            }

            bindingRead = (uint)Math.Max(0, GlLoader.GetInteger(GL_READ_FRAMEBUFFER_BINDING));
            bindingDraw = (uint)Math.Max(0, GlLoader.GetInteger(GL_DRAW_FRAMEBUFFER_BINDING));
            existing.PreviousFramebufferId = bindingDraw;
            existing.IsMultisampled = GlLoader.GetInteger(GL_SAMPLES) > 1;

            try
            {
                GlLoader.BindFramebuffer(GL_READ_FRAMEBUFFER, bindingDraw);
                GlLoader.BindFramebuffer(GL_DRAW_FRAMEBUFFER, existing.FramebufferId);
                GlLoader.BlitFramebuffer(
                    0,
                    0,
                    cw,
                    ch,
                    0,
                    0,
                    cw,
                    ch,
                    GL_DEPTH_BUFFER_BIT,
                    GL_NEAREST);
                existing.IsValid = true;
            }
            finally
            {
                GlLoader.BindFramebuffer(GL_READ_FRAMEBUFFER, bindingRead);
                GlLoader.BindFramebuffer(GL_DRAW_FRAMEBUFFER, bindingDraw);
            }
        }

        public static void BlitCachedFrame(DrawEventArgs e)
        {
            if (e?.Viewport == null || e.Display == null)
                return;

            CachedFrame frame;
            if (!PerViewport.TryGetValue(e.Viewport.Id, out frame))
                return;
            if (!frame.IsValid)
                return;

            int cw = e.Display.FrameSize.Width;
            int ch = e.Display.FrameSize.Height;
            if (cw != frame.Width || ch != frame.Height)
            {
                frame.IsValid = false;
                return;
            }
            if (frame.IsMultisampled)
            {
                frame.IsValid = false;
                return;
            }

            uint bindingRead = (uint)Math.Max(0, GlLoader.GetInteger(GL_READ_FRAMEBUFFER_BINDING));
            uint bindingDraw = (uint)Math.Max(0, GlLoader.GetInteger(GL_DRAW_FRAMEBUFFER_BINDING));
            uint target = frame.PreviousFramebufferId;
            try
            {
                GlLoader.BindFramebuffer(GL_READ_FRAMEBUFFER, frame.FramebufferId);
                GlLoader.BindFramebuffer(GL_DRAW_FRAMEBUFFER, target);
                GlLoader.BlitFramebuffer(0, 0, cw, ch, 0, 0, cw, ch, GL_DEPTH_BUFFER_BIT, GL_NEAREST);
            }
            finally
            {
                GlLoader.BindFramebuffer(GL_READ_FRAMEBUFFER, bindingRead);
                GlLoader.BindFramebuffer(GL_DRAW_FRAMEBUFFER, bindingDraw);
                frame.IsValid = false;
            }
        }

        public static void ReleaseAll()
        {
            foreach (var frame in PerViewport.Values)
            {
                Destroy(frame);
            }

            PerViewport.Clear();
        }

        private static CachedFrame CreateFrame(int width, int height)
        {
            uint[] ids = new uint[1];
            uint[] ids1 = new uint[1];
            uint tex = 0;  // Track texture for cleanup in catch block
            uint fbo = 0;  // Track FBO for cleanup in catch block

            try
            {
                GlLoader.GenTexturesCall(1, ids);
                tex = ids[0];
                if (tex == 0) return null;

                GlLoader.BindTextureCall(GL_TEXTURE_2D, tex);
                GlLoader.TexImage2D(GL_TEXTURE_2D, 0, GL_DEPTH_COMPONENT24, width, height, 0, GL_DEPTH_COMPONENT, GL_UNSIGNED_INT, IntPtr.Zero);
                GlLoader.TexParameter(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, GL_NEAREST_PARAM);
                GlLoader.TexParameter(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, GL_NEAREST_PARAM);
                GlLoader.TexParameter(GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, GL_CLAMP_TO_EDGE);
                GlLoader.TexParameter(GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, GL_CLAMP_TO_EDGE);
                GlLoader.BindTextureCall(GL_TEXTURE_2D, 0);

                GlLoader.GenFramebuffers(1, ids1);
                fbo = ids1[0];
                if (fbo == 0) { GlLoader.DeleteTextures(1, ids); return null; }

                uint bindingRead = (uint)Math.Max(0, GlLoader.GetInteger(GL_READ_FRAMEBUFFER_BINDING));
                uint bindingDraw = (uint)Math.Max(0, GlLoader.GetInteger(GL_DRAW_FRAMEBUFFER_BINDING));
                try
                {
                    GlLoader.BindFramebuffer(GL_FRAMEBUFFER, fbo);
                    GlLoader.FramebufferTexture2D(GL_FRAMEBUFFER, GL_DEPTH_ATTACHMENT, GL_TEXTURE_2D, tex, 0);
                    GlLoader.DrawBuffer(GL_NONE);
                    GlLoader.ReadBuffer(GL_NONE);
                    if (GlLoader.CheckFramebufferStatus(GL_FRAMEBUFFER) != GL_FRAMEBUFFER_COMPLETE)
                    {
                        GlLoader.DeleteFramebuffers(1, ids1);
                        GlLoader.DeleteTextures(1, ids);
                        return null;
                    }
                }
                finally
                {
                    GlLoader.BindFramebuffer(GL_READ_FRAMEBUFFER, bindingRead);
                    GlLoader.BindFramebuffer(GL_DRAW_FRAMEBUFFER, bindingDraw);
                }

                return new CachedFrame
                {
                    TextureId = tex,
                    FramebufferId = fbo,
                    Width = width,
                    Height = height,
                    IsValid = false
                };
            }
            catch (Exception e)
            {
                try
                {
                    KrillLogger.Warn("OpenGLGBufferManager.CreateGBuffer failed. Size=" + width + "x" + height + " Error=" + e.GetType().Name + ": " + e.Message);
                }
                catch { }
                // Clean up resources before rethrowing
                if (fbo != 0)
                {
                    try { GlLoader.DeleteFramebuffers(1, new uint[] { fbo }); } catch { }
                }
                if (tex != 0)
                {
                    try { GlLoader.DeleteTextures(1, new uint[] { tex }); } catch { }
                }
                throw;
            }
        }

        private static void Destroy(CachedFrame frame)
        {
            if (frame.FramebufferId != 0)
            {
                uint[] ids = new uint[] { frame.FramebufferId };
                GlLoader.DeleteFramebuffers(1, ids);
                frame.FramebufferId = 0;
            }

            if (frame.TextureId != 0)
            {
                uint[] ids = new uint[] { frame.TextureId };
                GlLoader.DeleteTextures(1, ids);
                frame.TextureId = 0;
            }

            frame.IsValid = false;
        }
    }
}

/*
 * Base for effects built from layers. A subclass exposes a layer, which is a function from row y
 * to a function from column x to a pixel. Every destination pixel of each requested rectangle is
 * set by calling it with absolute coordinates.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Tortara.PaintDotNetEffects
{
    public abstract class SmartEffect : SmartEffectBase
    {
        private Func<int, Func<int, ColorBgra>> _toRender;

        protected SmartEffect(string name, Image image, string submenuName)
            : this(name, image, submenuName, 0)
        {
        }

        protected SmartEffect(string name, Image image, string submenuName, EffectFlags flags)
            : base(name, image, submenuName, flags)
        {
        }

        protected abstract Func<int, Func<int, ColorBgra>> LayerToRender { get; }

        protected sealed override void OnSetRenderInfo(
            PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
            // Runs before LayerToRender is read, so a subclass can compute state that the layer
            // then captures.
            PrepareRendering();
            _toRender = LayerToRender;
        }

        protected virtual void PrepareRendering()
        {
        }

        protected override void OnRender(
            Rectangle[] renderRects, int startIndex, int length)
        {
            for (int rect = startIndex; rect < startIndex + length; ++rect)
            {
                ref var r = ref renderRects[rect];

                for (int y = r.Top; y < r.Top + r.Height; ++y)
                {
                    RenderLine(y, r.Left, r.Width);

                    // Checked after every row, so little work follows a cancel request.
                    if (IsCancelRequested)
                        return;
                }
            }
        }

        private unsafe void RenderLine(int y, int left, int width)
        {
            var dst = DstArgs.Surface.GetPointPointerUnchecked(left, y);
            // Fetched once per row, so per-row work stays out of the pixel loop.
            var lineToRender = _toRender(y);

            for (int x = width; x > 0; --x)
            {
                *dst = lineToRender(left);

                left++;
                dst++;
            }
        }
    }
}

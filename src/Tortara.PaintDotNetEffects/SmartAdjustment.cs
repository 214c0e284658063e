/*
 * Base for effects that change each pixel on its own. A subclass supplies a colour-to-colour
 * function, which is read once per render setup. It is then applied to every pixel of each
 * requested rectangle, from source to destination at the same position.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Tortara.PaintDotNetEffects
{
    public abstract class SmartAdjustment : SmartEffectBase
    {
        private Func<ColorBgra, ColorBgra> _toRender;

        protected SmartAdjustment(string name)
            : this(name, null, 0)
        {
        }

        protected SmartAdjustment(string name, Image image)
            : this(name, image, 0)
        {
        }

        protected SmartAdjustment(string name, Image image, EffectFlags flags)
            : base(name, image, null, flags)
        {
        }

        protected abstract Func<ColorBgra, ColorBgra> AdjustmentToRender
        {
            get;
        }

        protected override void OnSetRenderInfo(
            PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
            // Read after the base has copied the token into the properties, so the function can
            // capture current settings.
            _toRender = AdjustmentToRender;
        }

        protected override unsafe void OnRender(
            Rectangle[] renderRects, int startIndex, int length)
        {
            var toRender = _toRender;

            for (int rect = startIndex; rect < startIndex + length; ++rect)
            {
                // Checked once per rectangle, so a started rectangle always finishes.
                if (IsCancelRequested)
                    return;

                ref var r = ref renderRects[rect];

                for (int y = r.Top; y < r.Top + r.Height; ++y)
                {
                    // Each row starts from its own left-edge pointer; the unchecked call assumes
                    // the rectangle lies inside both surfaces.
                    var src = SrcArgs.Surface.GetPointPointerUnchecked(r.Left, y);
                    var dst = DstArgs.Surface.GetPointPointerUnchecked(r.Left, y);

                    for (int x = r.Width; x > 0; --x)
                    {
                        *dst = toRender(*src);

                        src++;
                        dst++;
                    }
                }
            }
        }
    }
}

/*
 * Base for effects that work on whole row spans. A subclass supplies an Adjustment2, read once per
 * render setup, which is called for each row of each requested rectangle with a source pointer, a
 * destination pointer and a width. OnRender is sealed, so subclasses change only that routine.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Tortara.PaintDotNetEffects
{
    public abstract class SmartAdjustment2 : SmartEffectBase
    {
        private Adjustment2 _toRender;

        protected SmartAdjustment2(string name)
            : this(name, null, 0)
        {
        }

        protected SmartAdjustment2(string name, Image image)
            : this(name, image, 0)
        {
        }

        protected SmartAdjustment2(string name, Image image, EffectFlags flags)
            : base(name, image, null, flags)
        {
        }

        protected abstract Adjustment2 AdjustmentToRender
        {
            get;
        }

        protected override void OnSetRenderInfo(
            PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
            // Read after the base has copied the token into the properties, so the routine sees
            // current settings.
            _toRender = AdjustmentToRender;
        }

        protected sealed override unsafe void OnRender(
            Rectangle[] renderRects, int startIndex, int length)
        {
            var toRender = _toRender;

            for (int rect = startIndex; rect < startIndex + length; ++rect)
            {
                if (IsCancelRequested)
                    return;

                ref var r = ref renderRects[rect];

                for (int y = r.Top; y < r.Top + r.Height; ++y)
                {
                    var src = SrcArgs.Surface.GetPointPointerUnchecked(r.Left, y);
                    var dst = DstArgs.Surface.GetPointPointerUnchecked(r.Left, y);

                    // Width counts pixels; the routine must stay within that many from both
                    // pointers.
                    toRender(src, dst, r.Width);
                }
            }
        }
    }
}

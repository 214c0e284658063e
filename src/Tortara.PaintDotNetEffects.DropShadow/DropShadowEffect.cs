/*
 * A Paint.NET effect that paints a shadow of the image's non-transparent pixels, shifted by an
 * offset, widened and blurred, in a chosen colour. OnSetRenderInfo runs before rendering. Only
 * when the combined radius or the offsets change, it rebuilds _opacityMask in parallel: one
 * bitmask per destination row, marking the columns the shadow can reach. It then picks the pixel
 * pipeline from the current properties and stores it in _layerToRender. OnRender walks the
 * requested rectangles row by row and either copies the source or hands each row to RenderLine.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using PaintDotNet;
using PaintDotNet.Effects;

namespace Tortara.PaintDotNetEffects.DropShadow
{
    [PluginSupportInfo(typeof(DropShadowEffect))]
    public class DropShadowEffect
      : SmartEffectBase
    {
        private static Translator Translator { get; } = new("Tortara.PaintDotNetEffects.DropShadow.Translations.xml");

        private static EffectOptions EffectOptions { get; } = new() { Flags = EffectFlags.Configurable };

        private readonly SmartInt32Property _offsetX;
        private readonly SmartInt32Property _offsetY;
        private readonly SmartInt32Property _wideningRadius;
        private readonly SmartInt32Property _blurRadius;
        private readonly SmartColorProperty _shadowColor;
        private readonly SmartBooleanProperty _keepOriginal;

        private BitMask[] _opacityMask = null!;
        private Func<int, Func<int, ColorBgra>> _layerToRender = null!;
        private Surface srcSurface = null!;
        /// <summary>
        /// int.MinValue marks that no mask has been built yet. These fields hold the radius and
        /// offsets the current mask was built for.
        /// </summary>
        private int maskRadius = int.MinValue;
        private int maskOffsetX = int.MinValue;
        private int maskOffsetY = int.MinValue;

        /// <summary>
        /// Blur plus widening stays within the byte that Algorithms.CalculateCircle takes.
        /// </summary>
        public DropShadowEffect()
            : base(Translator.Get("Drop Shadow"), Properties.Resources.DropShadowImage, Translator.Get("Object"), EffectOptions)
        {
            _offsetX = new(Translator.Get("Offset X")) { MinValue = -1000, MaxValue = 1000, DefaultValue = 5 };
            _offsetY = new(Translator.Get("Offset Y")) { MinValue = -1000, MaxValue = 1000, DefaultValue = 5 };
            _wideningRadius = new(Translator.Get("Widening Radius")) { MaxValue = 127 };
            _blurRadius = new(Translator.Get("Blur Radius")) { MaxValue = 127, DefaultValue = 5 };
            _shadowColor = new(Translator.Get("Shadow Color"), true);
            _keepOriginal = new(Translator.Get("Keep Original")) { DefaultValue = true };
        }

        protected sealed override void OnRender(Rectangle[] renderRects, int startIndex, int length)
        {
            // A fully transparent shadow under a kept original leaves the image unchanged, so the
            // rectangles are copied straight from the source.
            if (_shadowColor.Value.A == 0 && _keepOriginal)
            {
                DstArgs.Surface.CopySurface(SrcArgs.Surface, renderRects, startIndex, length);
            }
            else
            {
                for (int index = startIndex; index < (startIndex + length); index++)
                {
                    var rect = renderRects[index];
                    for (int y = rect.Top; y < rect.Bottom; y++)
                    {
                        RenderLine(y, rect.Left, rect.Width);
                        // Cancellation is checked after every row, so a cancelled render can stop
                        // partway through a rectangle.
                        if (IsCancelRequested) return;
                    }
                }
            }
        }

        /// <summary>
        /// Columns whose bit is set in the row's opacity mask take the shadow layer, the others are
        /// transparent; a kept original is blended over that.
        /// </summary>
        private unsafe void RenderLine(int y, int left, int width)
        {
            var dst = DstArgs.Surface.GetPointPointerUnchecked(left, y);
            var mask = _opacityMask[y];
            var source = _keepOriginal ? Source(y) : null;
            var shadow = mask.IsRangeEmpty(left, width) ? null : _layerToRender(y);

            for (int x = left; x < left + width; x++, dst++)
            {
                var pixel = shadow != null && mask[x] ? shadow(x) : default;
                *dst = source != null ? AlphaBlend(source(x), pixel) : pixel;
            }
        }

        private Func<int, Func<int, ColorBgra>> LayerToRender
        {
            get
            {
                // The shadow layer is built only when it has a visible colour and at least one
                // mask row was allocated; otherwise a transparent layer is used.
                if (_shadowColor.Value.A != 0 && !Extensions.AllNull(_opacityMask))
                {

                    Func<int, Func<int, ColorBgra>> inputLayer;

                    // Blur takes priority. Its pipeline widens alpha through MakeMaxAlphaClosure
                    // with the widening radius and then averages over the blur radius, so a zero
                    // widening radius still takes this path. Without blur, widening alone uses
                    // MaxAlpha, and with neither the source is used unchanged.
                    if (_blurRadius != 0)
                    {
                        inputLayer = MaxAlphaTransformation
                                    .MakeMaxAlphaClosure(SrcArgs.Surface, _wideningRadius)
                                    .AverageBlurAlpha(_blurRadius);
                    }
                    else if (_wideningRadius != 0)
                    {
                        inputLayer = MaxAlphaTransformation.MaxAlpha(SrcArgs.Surface, _wideningRadius);
                    }
                    else
                    {
                        inputLayer = Source;
                    }

                    return inputLayer.TranslateAndChangeColor(_offsetX, _offsetY, _shadowColor);
                }

                else
                {
                    return Layers.Transparent();
                }
            }
        }

        protected override SmartProperty[] GetProperties()
        {
            // The colour default follows the host's primary colour at the time the properties are
            // requested.
            _shadowColor.DefaultValue = EnvironmentParameters.PrimaryColor;
            return new SmartProperty[] { _offsetX, _offsetY, _wideningRadius, _blurRadius, _shadowColor, _keepOriginal };
        }

        protected sealed override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
            srcSurface = srcArgs.Surface;
            var newRadius = _blurRadius + _wideningRadius;
            if (newRadius != this.maskRadius || _offsetX != this.maskOffsetX || _offsetY != this.maskOffsetY)
            {
                this.maskOffsetX = _offsetX;
                this.maskOffsetY = _offsetY;
                this.maskRadius = newRadius;
                // Bounds become the source area whose shadow can land in the selection: grown by
                // the radius, moved back by the offset and clipped to the image. A 50x50 selection
                // at (100,100) with radius 5 and offset (10,20) gives (85,75) at 60x60 before
                // clipping.
                var bounds = EnvironmentParameters.SelectionBounds;
                bounds.Inflate(newRadius, newRadius);
                bounds.Offset(-this.maskOffsetX, -this.maskOffsetY);
                bounds.Intersect(srcArgs.Bounds);

                // Half-width per row offset for a disc of the combined radius; entry 0 is the
                // centre row.
                var roundRadius = Algorithms.CalculateCircle(newRadius);

                // One mask per destination row, left null for rows the shadow never reaches.
                _opacityMask = new BitMask[srcSurface.Height];

                // Partitioner.Create splits the row range into chunks [Item1, Item2). Each task
                // fills its own array of row masks, so no locking is needed while scanning. A
                // shadow moved off the image leaves no rows, which Partitioner.Create refuses.
                if (bounds.Height > 0)
                Parallel.ForEach(
                    source: Partitioner.Create(bounds.Top, bounds.Bottom),
                    parallelOptions: new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                    localInit: () => new BitMask[srcSurface.Height],
                    body: (range, state, masks) => UpdateMasks(masks, bounds, roundRadius, range.Item1, range.Item2),
                    localFinally: masks =>
                    {
                        // Merging happens under a lock. The first mask for a row is adopted as it
                        // is, and later ones are ORed into it. All masks come from new
                        // BitMask(srcSurface.Width), so their lengths match as ApplyBitwiseOr
                        // requires.
                        lock (_opacityMask)
                        {
                            for (int i = 0; i < _opacityMask.Length; i++)
                            {
                                var mask = masks[i];
                                if (!mask.IsNull)
                                {
                                    ref var local = ref _opacityMask[i];
                                    if (local.IsNull)
                                    {
                                        local = mask;
                                    }
                                    else
                                    {
                                        local.ApplyBitwiseOr(mask);
                                        masks[i] = default;
                                    }
                                }
                            }
                        }
                    });

            }
            // Evaluated on every call, even when the mask was kept, so the pipeline reflects the
            // current colour and radii.
            _layerToRender = LayerToRender;

        }

        private unsafe BitMask[] UpdateMasks(
            BitMask[] masks,
            Rectangle bounds,
            byte[] roundRadius,
            int top,
            int bottom)
        {
                        for (int y = top; y < bottom; y++)
                        {
                            // yy is the destination row that the shadow of source row y lands on.
                            var yy = y + maskOffsetY;

                            var sourcePointer = srcSurface.GetRowPointerUnchecked(y);
                            // Only the columns inside bounds are scanned. Pointer differences from
                            // sourcePointer give column indices.
                            var pStart = sourcePointer + bounds.Left;
                            var pEnd = pStart + bounds.Width;

                            while (true)
                            {
                                // Each pass handles one run of non-transparent pixels. Its first
                                // column is found here and its last, inclusive, by scanning on to
                                // the next transparent pixel or pEnd.
                                pStart = Algorithms.FindFirstNonTransparentPixel(pStart, pEnd);
                                if (pStart >= pEnd)
                                {
                                    break;
                                }

                                var startOfLine = (int)(pStart - sourcePointer);
                                pStart++;
                                pStart = Algorithms.FindFirstTransparentPixel(pStart, pEnd);

                                var endOfLine = (int)(pStart - sourcePointer) - 1;

                                // The run is moved to its shadow position by the X offset.
                                startOfLine = startOfLine + maskOffsetX;
                                endOfLine = endOfLine + maskOffsetX;

                                // Each disc row widens the run by its half-width and clamps it to
                                // the image: run 10..20 with offset 5 and half-width 3 gives
                                // 12..28. A run pushed fully off the image gives startRange >
                                // endRange and is skipped.
                                var d = roundRadius[0];
                                var startRange = Math.Max(startOfLine - d, 0);
                                var endRange = Math.Min(endOfLine + d, srcSurface.Width - 1);
                                if (startRange <= endRange)
                                {
                                    MaskRange(masks, yy, startRange, endRange);
                                }
                                // Rows i above and below get the narrower half-width
                                // roundRadius[i]. MaskRange drops rows outside the image.
                                for (int i = 1; i < roundRadius.Length; i++)
                                {
                                    d = roundRadius[i];
                                    startRange = Math.Max(startOfLine - d, 0);
                                    endRange = Math.Min(endOfLine + d, srcSurface.Width - 1);
                                    if (startRange <= endRange)
                                    {
                                        MaskRange(masks, yy - i, startRange, endRange);
                                        MaskRange(masks, yy + i, startRange, endRange);
                                    }

                                }

                            }



                        }
            return masks;

        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void MaskRange(BitMask[] masks, int y, int startRange, int endRange)
        {
            // The uint cast rejects negative rows as well as rows past the end. A row's mask is
            // created only when first touched, which keeps untouched rows null for AllNull and the
            // merge step.
            if ((uint)y < (uint)masks.Length)
            {
                ref var l = ref masks[y];
                if (l.IsNull)
                {
                    l = new BitMask(srcSurface.Width);
                }
                l.MaskRange(startRange, endRange);
            }
        }

    }
}

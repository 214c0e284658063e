/*
 * Layer picks a row, then a pixel; Transform rewrites Layers.
 */
using System;
using PaintDotNet;
using PaintDotNet.PropertySystem;

namespace Tortara.PaintDotNetEffects
{
    public delegate Func<int, ColorBgra> Layer(int y);

    public delegate Layer Transform(Layer source);
}

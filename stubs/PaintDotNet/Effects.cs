/*
 * Stands in for Paint.NET's effect API: the effect base classes that the host creates, configures
 * and renders, their options, and what the host tells an effect about the image and selection.
 */
using System;
using System.Drawing;
using System.Reflection;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.Effects;

[Flags]
public enum EffectFlags
{
    Configurable = 1,
}

public enum EffectRenderingSchedule
{
    SmallHorizontalStrips,
    DrawAndFinish,
}

public enum EffectCategory
{
    Effect,
    Adjustment,
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class EffectCategoryAttribute(EffectCategory category) : Attribute
{
    public EffectCategory Category { get; } = category;
}

public sealed class EffectOptions
{
    public EffectFlags Flags { get; set; }
    public EffectRenderingSchedule RenderingSchedule { get; set; }
}

public class EffectConfigToken
{
}

public sealed class PropertyBasedEffectConfigToken(PropertyCollection properties) : EffectConfigToken
{
    public Property GetProperty(string propertyName) => properties[propertyName];
}

public sealed class EffectEnvironmentParameters(ColorBgra primaryColor, ColorBgra secondaryColor, PdnRegion selection)
{
    public ColorBgra PrimaryColor { get; } = primaryColor;
    public ColorBgra SecondaryColor { get; } = secondaryColor;
    public Rectangle SelectionBounds => selection.GetBoundsInt();

    public PdnRegion GetSelectionAsPdnRegion() => selection;
}

public abstract class Effect
{
    protected Effect(string name, Image image)
        : this(name, image, null, new EffectOptions())
    {
    }

    protected Effect(string name, Image image, string subMenuName, EffectOptions options)
    {
        Name = name;
        Image = image;
        SubMenuName = subMenuName;
        Options = options;
    }

    public string Name { get; }
    public Image Image { get; }
    public string SubMenuName { get; }
    public EffectOptions Options { get; }
    public EffectCategory Category => GetType().GetCustomAttribute<EffectCategoryAttribute>()?.Category ?? EffectCategory.Effect;
    public EffectEnvironmentParameters EnvironmentParameters { get; set; }
    public IServiceProvider Services { get; set; }
    /// <summary>
    /// IsCancelRequested has no setter here, so it is always false; in Paint.NET it turns true once
    /// the user cancels the running effect.
    /// </summary>
    public bool IsCancelRequested { get; }

    public void SetRenderInfo(EffectConfigToken parameters, RenderArgs dstArgs, RenderArgs srcArgs)
        => OnSetRenderInfo(parameters, dstArgs, srcArgs);

    protected virtual void OnSetRenderInfo(EffectConfigToken parameters, RenderArgs dstArgs, RenderArgs srcArgs)
    {
    }

    public abstract void Render(EffectConfigToken parameters, RenderArgs dstArgs, RenderArgs srcArgs, Rectangle[] rois, int startIndex, int length);
}

public abstract class PropertyBasedEffect(string name, Image image, string subMenuName, EffectOptions options)
    : Effect(name, image, subMenuName, options)
{
    protected RenderArgs SrcArgs { get; private set; }
    protected RenderArgs DstArgs { get; private set; }

    public PropertyCollection CreatePropertyCollection() => OnCreatePropertyCollection();

    protected abstract PropertyCollection OnCreatePropertyCollection();

    public ControlInfo CreateConfigUI(PropertyCollection props) => OnCreateConfigUI(props);

    protected virtual ControlInfo OnCreateConfigUI(PropertyCollection props) => new(props);

    protected sealed override void OnSetRenderInfo(EffectConfigToken parameters, RenderArgs dstArgs, RenderArgs srcArgs)
    {
        SrcArgs = srcArgs;
        DstArgs = dstArgs;
        OnSetRenderInfo((PropertyBasedEffectConfigToken)parameters, dstArgs, srcArgs);
    }

    protected virtual void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
    {
    }

    public sealed override void Render(EffectConfigToken parameters, RenderArgs dstArgs, RenderArgs srcArgs, Rectangle[] rois, int startIndex, int length)
        => OnRender(rois, startIndex, length);

    protected abstract void OnRender(Rectangle[] renderRects, int startIndex, int length);
}

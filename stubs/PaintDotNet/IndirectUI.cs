/*
 * Stands in for Paint.NET's dialog description: the control that shows each property and the
 * values that tune it.
 */
using System.Collections.Generic;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.IndirectUI;

public enum PropertyControlType
{
    Slider,
    CheckBox,
    TextBox,
    ColorWheel,
}

public enum ControlInfoPropertyNames
{
    Description,
    DisplayName,
    ShowResetButton,
    UseExponentialScale,
    SliderSmallChange,
    SliderLargeChange,
    UpDownIncrement,
    SliderShowTickMarks,
    Multiline,
}

public sealed class ControlInfo
{
    private readonly Dictionary<string, PropertyControlType> controlTypes = new();
    private readonly Dictionary<string, Dictionary<ControlInfoPropertyNames, object>> controlValues = new();

    public ControlInfo(PropertyCollection props)
    {
        foreach (var p in props)
        {
            controlTypes[p.Name] = p is BooleanProperty ? PropertyControlType.CheckBox
                : p is StringProperty ? PropertyControlType.TextBox : PropertyControlType.Slider;
            controlValues[p.Name] = new();
        }
    }

    public PropertyControlType GetPropertyControlType(string propertyName) => controlTypes[propertyName];

    public IReadOnlyDictionary<ControlInfoPropertyNames, object> GetPropertyControlValues(string propertyName)
        => controlValues[propertyName];

    public void SetPropertyControlType(string propertyName, PropertyControlType controlType)
        => controlTypes[propertyName] = controlType;

    /// <summary>
    /// The value is only stored for GetPropertyControlValues to return, whereas in Paint.NET it
    /// shapes the dialog's control. This stub builds no dialog at all.
    /// </summary>
    public void SetPropertyControlValue(string propertyName, ControlInfoPropertyNames controlValueName, object value)
        => controlValues[propertyName][controlValueName] = value;
}

/*
 * Stands in for Paint.NET's property system: the typed settings that an effect's dialog edits.
 * Setting a value outside a property's range is refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PaintDotNet.PropertySystem;

public abstract class Property(string name, object defaultValue, bool readOnly)
{
    private object value = defaultValue;

    public string Name { get; } = name;
    public object DefaultValue { get; } = defaultValue;
    public bool ReadOnly { get; } = readOnly;

    public object Value
    {
        get => value;
        // ReadOnly is stored but never checked, so a read-only property still takes a new Value
        // here; Paint.NET refuses that set.
        set
        {
            Validate(value);
            this.value = value;
        }
    }

    public abstract Type ValueType { get; }

    public virtual string Range => null;

    protected virtual void Validate(object newValue)
    {
    }
}

public abstract class ScalarProperty<T>(string name, T defaultValue, T minValue, T maxValue, bool readOnly)
    : Property(name, defaultValue, readOnly)
    where T : struct, IComparable<T>
{
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;
    public override Type ValueType => typeof(T);
    public override string Range => $"{MinValue}..{MaxValue}";

    protected override void Validate(object newValue)
    {
        var v = (T)newValue;
        if (v.CompareTo(MinValue) < 0 || v.CompareTo(MaxValue) > 0)
            throw new ArgumentOutOfRangeException(Name, v, $"{Name} must lie within {Range}");
    }
}

public sealed class Int32Property(string name, int defaultValue, int minValue, int maxValue, bool readOnly)
    : ScalarProperty<int>(name, defaultValue, minValue, maxValue, readOnly);

public sealed class DoubleProperty(string name, double defaultValue, double minValue, double maxValue, bool readOnly)
    : ScalarProperty<double>(name, defaultValue, minValue, maxValue, readOnly);

public sealed class BooleanProperty(string name, bool defaultValue, bool readOnly)
    : Property(name, defaultValue, readOnly)
{
    public override Type ValueType => typeof(bool);
}

public sealed class StringProperty(string name, string defaultValue, int maxLength, bool readOnly)
    : Property(name, defaultValue, readOnly)
{
    /// <summary>
    /// MaxLength is kept but a longer string is not refused, unlike Paint.NET's StringProperty.
    /// </summary>
    public int MaxLength { get; } = maxLength;
    public override Type ValueType => typeof(string);
}

public sealed class PropertyCollection(IEnumerable<Property> properties) : IEnumerable<Property>
{
    private readonly List<Property> properties = properties.ToList();

    public Property this[string name] => properties.FirstOrDefault(p => p.Name == name);

    public IEnumerator<Property> GetEnumerator() => properties.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

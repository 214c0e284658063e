/*
 * Describes effect settings as typed objects. Each one builds its host property from its default
 * and range, adjusts its dialog control with whichever options are set, and receives the chosen
 * value back before rendering. The generic layer holds Value and DefaultValue and converts
 * implicitly to its value type, so effect code can treat a property as a plain number, flag or
 * colour. Colours travel as Int32 properties shown with a colour wheel.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Runtime.CompilerServices;

namespace Tortara.PaintDotNetEffects
{
    public abstract class SmartProperty
    {
        protected SmartProperty(string name)
            => Name = name;

        public string Name { get; }
        public bool ReadOnly { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public bool? ShowResetButton { get; set; }

        public abstract Property ToProperty();
        public abstract void SetValue(Property property);

        /// <summary>
        /// Only options that were set are sent, so unset ones keep the host's defaults.
        /// </summary>
        public virtual void Configure(ControlInfo info)
        {
            if (Description != null)
                info.SetPropertyControlValue(Name, ControlInfoPropertyNames.Description, Description);

            if (DisplayName != null)
                info.SetPropertyControlValue(Name, ControlInfoPropertyNames.DisplayName, DisplayName);

            if (ShowResetButton != null)
                info.SetPropertyControlValue(Name, ControlInfoPropertyNames.ShowResetButton, ShowResetButton.Value);
        }
    }

    public abstract class SmartProperty<T> : SmartProperty
    {
        protected SmartProperty(string name) 
            : base(name) 
        {
        }

        public T Value { get; set; }
        public T DefaultValue { get; set; }

        /// <summary>
        /// Lets effect code use the property as its value, for example in arithmetic; a null
        /// reference throws.
        /// </summary>
        public static implicit operator T(SmartProperty<T> smartProperty)
            => smartProperty.Value;

        /// <summary>
        /// A direct cast, so the host value must already be a T.
        /// </summary>
        public override void SetValue(Property property)
            => Value = (T)property.Value;

        public override string ToString()
            => "Name: " + Name + ", Value: " + Value.ToString();
    }

    public sealed class SmartColorProperty : SmartProperty<ColorBgra>
    {
        public SmartColorProperty(string name, bool useAlpha = false)
            : base(name)
        {
            UseAlpha = useAlpha;
        }

        public bool UseAlpha { get; }

        /// <summary>
        /// The int's bits become the BGRA value unchanged, so negative ints are colours with high
        /// alpha.
        /// </summary>
        public override void SetValue(Property property)
            => Value = ColorBgra.FromUInt32((uint)(int)property.Value);

        public override Property ToProperty()
        {
            // Without alpha, the default's top byte is masked off and the range is 0 to 0xFFFFFF.
            if (!UseAlpha)
            {
                return new Int32Property(Name,
                    (int)DefaultValue.Bgra & 0x00ffffff, 0, 0x00ffffff, ReadOnly);
            }

            // With alpha, all 32 bits are kept as a signed int, so opaque white, 0xFFFFFFFF, is
            // stored as -1.
            return new Int32Property(Name, (int)DefaultValue.Bgra, 
                int.MinValue,
                int.MaxValue, ReadOnly);
        }

        public override void Configure(ControlInfo info)
        {
            base.Configure(info);
            info.SetPropertyControlType(Name, PropertyControlType.ColorWheel);
        }
    }

    public abstract class SmartScalarProperty<T> : SmartProperty<T>
        where T : struct
    {
        protected SmartScalarProperty(string name)
            : base(name) 
        {
        }

        /// <summary>
        /// Both start at zero and reach the host property as given.
        /// </summary>
        public T MinValue { get; set; }
        public T MaxValue { get; set; }
        public bool UseExponentialScale { get; set; }
        public T? SliderSmallChange { get; set; }
        public T? SliderLargeChange { get; set; }
        public T? UpDownIncrement { get; set; }
        public bool? SliderShowTickMarks { get; set; }

        public override void Configure(ControlInfo info)
        {
            base.Configure(info);

            // Sent only when on, and each nullable option only when set.
            if (UseExponentialScale)
                info.SetPropertyControlValue(Name, ControlInfoPropertyNames.UseExponentialScale, UseExponentialScale);

            if (SliderSmallChange != null)
                info.SetPropertyControlValue(Name, ControlInfoPropertyNames.SliderSmallChange, SliderSmallChange.Value);

            if (SliderLargeChange != null)
                info.SetPropertyControlValue(Name, ControlInfoPropertyNames.SliderLargeChange, SliderLargeChange.Value);

            if (UpDownIncrement != null)
                info.SetPropertyControlValue(Name, ControlInfoPropertyNames.UpDownIncrement, UpDownIncrement.Value);

            if (SliderShowTickMarks != null)
                info.SetPropertyControlValue(Name, ControlInfoPropertyNames.SliderShowTickMarks, SliderShowTickMarks.Value);
        }
    }

    public sealed class SmartInt32Property : SmartScalarProperty<Int32>
    {
        public SmartInt32Property(string name) : base(name) { }

        /// <summary>
        /// Default, range and read-only flag go straight into the host property.
        /// </summary>
        public override Property ToProperty()
            => new Int32Property(Name,
                DefaultValue, MinValue, MaxValue, ReadOnly);
    }

    public sealed class SmartDoubleProperty : SmartScalarProperty<Double>
    {
        public SmartDoubleProperty(string name) : base(name) { }

        public override Property ToProperty()
            => new DoubleProperty(Name,
                DefaultValue, MinValue, MaxValue, ReadOnly);
    }

    public sealed class SmartBooleanProperty : SmartProperty<Boolean>
    {
        public SmartBooleanProperty(string name) : base(name) { }

        /// <summary>
        /// Booleans have no range, only a default and the read-only flag.
        /// </summary>
        public override Property ToProperty()
            => new BooleanProperty(Name,
                DefaultValue, ReadOnly);
    }

    public class SmartStringProperty : SmartProperty<string>
    {
        public SmartStringProperty(string name)
            : base(name)
        {
        }

        public int? MaxLength { get; set; }

        public bool? Multiline { get; set; }

        public override Property ToProperty()
        {
            return new StringProperty(
                Name,
                DefaultValue,
                MaxLength ?? 32767,
                ReadOnly);
        }

        public override void Configure(ControlInfo info)
        {
            base.Configure(info);
            if (Multiline != null)
            {
                info.SetPropertyControlValue(Name,
                    ControlInfoPropertyNames.Multiline,
                    Multiline.Value);
            }
        }
    }
}

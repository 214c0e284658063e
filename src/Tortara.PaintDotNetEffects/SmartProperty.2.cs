/*
 * Wraps each effect setting in a typed object that carries its value, its default and how its
 * dialog control should look. ToProperty turns the object into the Paint.NET property with its
 * default and range. Configure sets optional control values on the dialog's ControlInfo under the
 * same name. SetValue copies the chosen value back before rendering. UI options left null or false
 * are not sent, so the framework keeps its own defaults for them.
 */
using PaintDotNet;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace Tortara.PaintDotNetEffects
{
    public abstract class SmartProperty
    {
        /// <summary>
        /// The name links the framework property, its control settings and the value read back in
        /// SetValue.
        /// </summary>
        private readonly string name;

        protected SmartProperty(string name)
        {
            this.name = name;
        }

        public string Name { get { return name; } }

        public bool ReadOnly { get; set; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public bool? ShowResetButton { get; set; }

        public virtual void Configure(ControlInfo info)
        {
            if (Description != null)
            {
                info.SetPropertyControlValue(Name,
                    ControlInfoPropertyNames.Description,
                    Description);
            }
            if (DisplayName != null)
            {
                info.SetPropertyControlValue(Name,
                    ControlInfoPropertyNames.DisplayName,
                    DisplayName);
            }
            if (ShowResetButton != null)
            {
                info.SetPropertyControlValue(Name,
                    ControlInfoPropertyNames.ShowResetButton,
                    ShowResetButton.Value);
            }
        }

        public abstract Property ToProperty();

        public abstract void SetValue(Property property);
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
        /// Lets a setting be used directly where its value type is expected, e.g. a
        /// SmartDoubleProperty passed as a double.
        /// </summary>
        public static implicit operator T(SmartProperty<T> smartProperty)
        {
            return smartProperty.Value;
        }

        public override void SetValue(Property property)
        {
            // Unboxes the token's value, so T must exactly match the framework property's value
            // type, e.g. int for Int32Property.
            Value = (T)property.Value;
        }

        public override string ToString()
        {
            return string.Format("Name: {0}, Value: {1}", Name, Value.ToString());
        }
    }

    public class SmartColorProperty : SmartProperty<ColorBgra>
    {
        public SmartColorProperty(string name)
            : base(name)
        {
        }

        public override void SetValue(Property property)
        {
            // The color travels as a boxed int, so it is unboxed as int first and then
            // reinterpreted as the packed BGRA bits.
            Value = new ColorBgra { Bgra = (uint)(int)property.Value };
        }

        public override Property ToProperty()
        {
            // Only the low 24 bits, the RGB channels, of the default are kept, and the range is 0
            // to 0xFFFFFF, so alpha is not part of the setting; e.g. Bgra 0xFF336699 becomes
            // 0x336699.
            return new Int32Property(
                Name,
                (int)DefaultValue.Bgra & 0x00FFFFFF,
                0,
                0x00FFFFFF,
                ReadOnly);
        }

        public override void Configure(ControlInfo info)
        {
            base.Configure(info);
            // Shows the integer as a color wheel instead of the default integer control.
            info.SetPropertyControlType(Name, PropertyControlType.ColorWheel);
        }
    }

    /// <summary>
    /// A numeric setting with a range and optional slider options; T is a value type, so the
    /// nullable step options can mean "not set".
    /// </summary>
    public abstract class SmartScalarProperty<T> : SmartProperty<T>
        where T : struct
    {
        protected SmartScalarProperty(string name)
            : base(name)
        {
        }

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
            // Only true is sent; false leaves the framework's own setting in place.
            if (UseExponentialScale)
            {
                info.SetPropertyControlValue(Name,
                    ControlInfoPropertyNames.UseExponentialScale,
                    UseExponentialScale);
            }

            if (SliderSmallChange != null)
            {
                info.SetPropertyControlValue(Name,
                    ControlInfoPropertyNames.SliderSmallChange,
                    SliderSmallChange.Value);
            }

            if (SliderLargeChange != null)
            {
                info.SetPropertyControlValue(Name,
                    ControlInfoPropertyNames.SliderLargeChange,
                    SliderLargeChange.Value);
            }

            if (UpDownIncrement != null)
            {
                info.SetPropertyControlValue(Name,
                    ControlInfoPropertyNames.UpDownIncrement,
                    UpDownIncrement.Value);
            }

            if (SliderShowTickMarks != null)
            {
                info.SetPropertyControlValue(Name,
                    ControlInfoPropertyNames.SliderShowTickMarks,
                    SliderShowTickMarks.Value);
            }
        }
    }

    public class SmartInt32Property : SmartScalarProperty<int>
    {
        public SmartInt32Property(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Default, minimum and maximum go straight to the framework property with no checks here.
        /// </summary>
        public override Property ToProperty()
        {
            return new Int32Property(
                Name,
                DefaultValue,
                MinValue,
                MaxValue,
                ReadOnly);
        }
    }

    public class SmartDoubleProperty : SmartScalarProperty<double>
    {
        public SmartDoubleProperty(string name)
            : base(name)
        {
        }

        public override Property ToProperty()
        {
            return new DoubleProperty(Name, DefaultValue, MinValue, MaxValue, ReadOnly);
        }
    }

    public class SmartBooleanProperty : SmartProperty<bool>
    {
        public SmartBooleanProperty(string name)
            : base(name)
        {
        }

        public override Property ToProperty()
        {
            return new BooleanProperty(Name, DefaultValue, ReadOnly);
        }
    }
}

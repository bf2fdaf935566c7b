/*
 * Holds a resolution setting as an on/off flag plus an integer level, and makes it editable
 * through the component model. The byte constructor decodes the one-byte form Configuration reads,
 * and the copy constructor backs Clone. ResolutionConverter parses and prints the text
 * "Active<list separator> Value". It also exposes the Active and Value sub-properties in a fixed
 * order, rebuilds instances through the (bool, int) constructor, and describes that constructor
 * through InstanceDescriptor for code serialization.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Reflection;

namespace Rem
{
    /// <summary>
    /// This attribute ties the class to ResolutionConverter, so component-model tools that honour
    /// it use the converter for text and sub-property editing.
    /// </summary>
    [TypeConverter(typeof(ResolutionConverter))]
    public class Resolution : ICloneable
    {
        private bool active;

        private int value;

        /// <summary>
        /// The default is inactive with level 0, the same state Resolution(byte) produces for any
        /// byte with bit 7 set.
        /// </summary>
        public Resolution()
        {
            this.active = false;
            this.value = 0;
        }

        /// <summary>
        /// A single int argument always yields an active resolution. new Resolution(2) and new
        /// Resolution((byte)2) both end up active with level 2, but new Resolution((byte)0x82)
        /// selects the byte overload and ends up inactive.
        /// </summary>
        public Resolution(int value)
        {
            this.active = true;
            this.value = value;
        }

        public Resolution(bool active, int value)
        {
            this.active = active;
            this.value = value;
        }

        /// <summary>
        /// Konstruuje obiekt rodzielczości na podstawie reprezntacji bajtowej
        /// </summary>
        /// <param name="value">reprezentacja bajtowa rodzielczości</param>
        public Resolution(byte value)
        {
            // For example, 0x03 gives active level 3, 0x07 also gives active level 3 because bit 2
            // is dropped, and 0x81 gives inactive with level 0.
            this.active = ((value & (byte)0x80) == 0);
            this.value = this.active ? value & 0x3 : 0;
        }

        /// <summary>
        /// Konstruktor kopiujący
        /// </summary>
        /// <param name="resolution">Obiekt rodzielczości która ma zostać skopiowana</param>
        protected Resolution(Resolution resolution)
        {
            this.active = resolution.active;
            this.value = resolution.value;
        }

        [Description("Indicates if resolution is active")]
        [Category("Settings")]
        public bool Active
        {
            get
            {
                return this.active;
            }
            set
            {
                this.active = value;
            }
        }

        [Description("Value of resolution")]
        [Category("Settings")]
        public int Value
        {
            get
            {
                return this.value;
            }
            // There is no range check here; only the low two bits survive Configuration's byte
            // encoding.
            set
            {
                this.value = value;
            }
        }

        #region ICloneable Members

        public object Clone()
        {
            return new Resolution(this);
        }

        #endregion
    }

    #region TypeConverter

    internal class ResolutionConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
                return true;

            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                if (culture == null)
                    culture = CultureInfo.CurrentCulture;

                // Splits on the first character of the list separator, for example "True, 2" where
                // that separator is a comma. bool.Parse and int.Parse accept the space after the
                // separator, and malformed parts throw FormatException.
                string[] parts = ((string)value).Split(culture.TextInfo.ListSeparator[0]);
                if (parts.Length == 2)
                {
                    bool active = bool.Parse(parts[0]);
                    int level = int.Parse(parts[1]);
                    return new Resolution(active, level);
                }
                else
                    return base.ConvertFrom(context, culture, value);
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(InstanceDescriptor))
                return true;

            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            Resolution resolution = (Resolution)value;

            if (destinationType == typeof(string))
            {
                // When no culture is given, output uses the current culture, as input does.
                if (culture == null)
                    culture = CultureInfo.CurrentCulture;
                // For example, an active level-2 resolution prints as True, 2 under a comma list
                // separator, which ConvertFrom reads back.
                return resolution.Active.ToString() + culture.TextInfo.ListSeparator + " " + resolution.Value.ToString();
            }
            else
                if (destinationType == typeof(InstanceDescriptor))
                {
                    // Looks up the public (bool, int) constructor on the runtime type, so
                    // serialized code recreates the value through that constructor.
                    ConstructorInfo ctor = value.GetType().GetConstructor(new Type[] { typeof(bool), typeof(int) });
                    if (ctor != null)
                        return new InstanceDescriptor(ctor, new object[] { resolution.Active, resolution.Value });
                    else
                        return base.ConvertTo(context, culture, value, destinationType);
                }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object CreateInstance(ITypeDescriptorContext context, IDictionary propertyValues)
        {
            // Uses the property's declared type when a context exists, so the (bool, int)
            // constructor is found on that type. Without a context it falls back to Resolution.
            Type t = context == null ? typeof(Resolution) : context.PropertyDescriptor.PropertyType;
            ConstructorInfo ctor = t.GetConstructor(new Type[] { typeof(bool), typeof(int) });
            // The Active and Value entries are passed in that order to match the constructor's
            // parameters.
            return ctor.Invoke(new object[] { propertyValues["Active"], propertyValues["Value"] });
        }

        public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
        {
            // Returning true makes the grid rebuild the object through CreateInstance when a
            // sub-property is edited.
            return true;
        }

        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
        {
            Type t = context == null ? typeof(Resolution) : context.PropertyDescriptor.PropertyType;
            // Sorting puts Active before Value when the property is expanded.
            return TypeDescriptor.GetProperties(t, attributes).Sort(new string[] { "Active", "Value" });
        }

        public override bool GetPropertiesSupported(ITypeDescriptorContext context)
        {
            return true;
        }
    }

    #endregion
}

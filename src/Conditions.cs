using System;
using System.Globalization;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.ComponentModel.Design.Serialization;

namespace Rem
{	
	#region Condition
	/// <summary>
	/// Clase de condición
	/// </summary>	
	[TypeConverter(typeof(ConditionConverter))]
	public class Condition : ICloneable
	{		
		/// <summary>
		/// Enumeración que indica los posibles disparadores de una condición
		/// </summary>
		public enum Trigger
		{
			Off,
			Voltage,
			Current,
			Power,
			ReacivePower
		}

		#region miembros de Condition		
		/// <summary>
		/// Disparador de la condición
		/// </summary>
		private Trigger condition;
		/// <summary>
		/// Valor mínimo del umbral de la condición
		/// </summary>
		private short valueMin;
		/// <summary>
		/// Valor máximo del umbral de la condición
		/// </summary>
		private short valueMax;
		
		#endregion // end miembros de la clase condition

		#region Propiedades de condition
		/// <summary>
		/// Disparador de la condición
		/// </summary>
		[DescriptionAttribute("Trigger used to generate condition"),
		CategoryAttribute("Settings")]
		public Trigger Type
		{
			get 
			{
				return condition;
			}
			set 
			{
				if (condition != value)
				{
				condition = value;
				}
			}
		} // end trigger property

		/// <summary>
		/// Valor mínimo del umbral de la condición
		/// </summary>
		[DescriptionAttribute("Minimum value of triggered condition"),
		CategoryAttribute("Settings")]
		public short ValueMinimum 
		{
			get 
			{
				return valueMin;
			}
			set 
			{
				if (valueMin != value)
				{
					valueMin = value;
				}			
			}
		}

		/// <summary>
		/// Valor máximo del umbral de la condición
		/// </summary>
		[DescriptionAttribute("Maximum value of triggered condition"),
		CategoryAttribute("Settings")]
		public short ValueMaximum 
		{
			get 
			{
				return valueMax;
			}
			set 
			{
				if (valueMax != value)
				{
					valueMax = value;
				}			
			}
		}
		
		#endregion // end region propiedades condition

		#region Métodos de Condition
		/// <summary>
		/// Contructor de la clase condición
		/// </summary>
		public Condition()
		{
			valueMin = 0;
			valueMax = 32767;
			condition = Trigger.Off;
		} // end constructor

		/// <summary>
		/// Constructor de la clase condición
		/// </summary>
		/// <param name="condition">Trigger de la condición</param>
		/// <param name="valueMin">Valor mínimo del umbral de la condición</param>
		/// <param name="valueMax">Valor máximo del umbral de la condición</param>
		public Condition(Trigger condition, short valueMin, short valueMax)
		{
			this.valueMin=valueMin;
			this.valueMax=valueMax;
			this.condition = condition;
		} // end constructor

		/// <summary>
		/// Constructor de la clase condición que lo inicia a partir de su representación binaria
		/// </summary>
		/// <param name="Array">Array que representa la estructura condición</param>
		public Condition (byte[] Array)
		{
			// The threshold is sign and magnitude, not two's complement: bit 7 of the high byte is
			// the sign and the remaining 15 bits the size. 0x05,0x80 gives -5.
			valueMin = ((Array[1] & 0x80)!=0) ? (Int16)(-(((Array[1] & 0x7F)<<8)+(Array[0]))) : (Int16)(((Array[1] & 0x7F)<<8)+(Array[0]));
			valueMax = ((Array[3] & 0x80)!=0) ? (Int16)(-(((Array[3] & 0x7F)<<8)+(Array[2]))) : (Int16)(((Array[3] & 0x7F)<<8)+(Array[2]));
			// The trigger byte is cast without a range check, so values past ReacivePower give an
			// unnamed enum value.
			condition = (Trigger)(Array[4]);
		} // end constructor

		/// <summary>
		/// Copies all three fields; Clone relies on it to return an independent Condition.
		/// </summary>
		protected Condition(Condition condition)
		{
			this.valueMin = condition.valueMin;
			this.valueMax = condition.valueMax;
			this.condition = condition.condition;
		} // end constructor
		
		#endregion // fin region metodos condition

		#region Miembros de ICloneable
		public object Clone()
		{
			return new Condition(this);
		} // end miembros de icloneable

		#endregion // end region integracion icloneable
	} // fin calse condicion
	#endregion

	#region ConditionConverter
    internal class ConditionConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) 
		{

			if (sourceType == typeof(string)) 
			{
				return true;
			}
			return base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) 
		{
			if (value is string) 
			{
				if (culture == null) 
				{
					culture = CultureInfo.CurrentCulture;
				}
				string s = (string)value;
				// Text is split on the first character of the list separator, the same separator
				// ConvertTo writes, so round trips need the same culture on both sides.
				string[] parts = s.Split(new char[] {culture.TextInfo.ListSeparator[0] });			
				// Any count other than three parts falls through to the base converter, which
				// throws for strings.
				if (parts.Length == 3) 
				{
					// Enum.Parse is case sensitive here and short.Parse takes the current culture,
					// not the one passed; bad text throws.
					Condition.Trigger trigger = (Condition.Trigger)Enum.Parse(typeof(Condition.Trigger),parts[0]);
					// Surrounding spaces from ConvertTo are accepted by short.Parse, so "Voltage,
					// 10, 200" parses.
					short valueMin = short.Parse(parts[1]);
					short valueMax = short.Parse(parts[2]);					
					return new Condition(trigger, valueMin, valueMax);
				}
				return base.ConvertFrom(context, culture, value);
			}
			return base.ConvertFrom(context, culture, value);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) 
		{
			// Designer serialization needs InstanceDescriptor so generated code calls the
			// three-argument constructor.
			if (destinationType == typeof(InstanceDescriptor)) 
			{
				return true;
			}
			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) 
		{
			Condition condition = (Condition)value;

			if (destinationType == typeof(string)) 
			{
				if (culture == null) 
				{
					culture = CultureInfo.CurrentCulture;
				}
				// Output looks like "Voltage, 10, 200" with the culture's list separator.
				string[] parts = new string[7];
				parts[0] = condition.Type.ToString();
				parts[1] = culture.TextInfo.ListSeparator;
				parts[2] = " ";
				parts[3] = condition.ValueMinimum.ToString();
				parts[4] = culture.TextInfo.ListSeparator;
				parts[5] = " ";
				parts[6] = condition.ValueMaximum.ToString();
				return String.Concat(parts);				
			}
			if (destinationType == typeof(InstanceDescriptor)) 
			{			
				ConstructorInfo ctor = value.GetType().GetConstructor(new Type[] { typeof(Condition.Trigger), typeof(short), typeof(short)});
				if (ctor != null) {
					return new InstanceDescriptor(ctor, new object[] { condition.Type, condition.ValueMinimum, condition.ValueMaximum});
				}
				return base.ConvertTo(context, culture, value, destinationType);
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object CreateInstance(ITypeDescriptorContext context, IDictionary propertyValues) 
		{
			// Without a context the base Condition type is assumed; with one, the edited
			// property's type is used so derived types keep their constructor.
			Type type = (context == null ? typeof(Condition) : context.PropertyDescriptor.PropertyType);
			
			ConstructorInfo ctor = type.GetConstructor(new Type [] {typeof(Condition.Trigger),typeof(short),typeof(short)});			
			// Property grid values are passed by name; these names must match the properties of
			// Condition.
			return ctor.Invoke(new object[] {propertyValues["Type"],propertyValues["ValueMinimum"],propertyValues["ValueMaximum"]});		
		}

		public override bool GetCreateInstanceSupported(ITypeDescriptorContext context) 
		{
			return true;
		}

		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes) 
		{
			Type type = (context == null ? typeof(Condition) : context.PropertyDescriptor.PropertyType);
			PropertyDescriptorCollection props = TypeDescriptor.GetProperties(type, attributes);
			// Fixes the grid order of the expanded properties instead of alphabetical order.
			return props.Sort(new string[] {"Type","ValueMinimum","ValueMaximum"});
		}

		public override bool GetPropertiesSupported(ITypeDescriptorContext context) 
		{
			return true;
		}
	}//end ConditionConverter
	#endregion
}

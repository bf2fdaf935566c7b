/*
 * Holds one phase's readings: momentary, minimum, maximum and average voltage, current, active and
 * reactive power, plus an energy value. Setters are internal, so only code in this assembly fills
 * a Phase. PowerFactor, ApparentPower and Tangent are computed on each read from the momentary
 * values alone. A default Phase is all zeros, and every derived property then returns 0.
 */
using System;

namespace Rem
{
	public struct Phase
	{
		private double momentaryVoltage;
		private double minimumVoltage;
		private double maximumVoltage;
		private double averageVoltage;

		private double momentaryCurrent;
		private double minimumCurrent;
		private double maximumCurrent;
		private double averageCurrent;

		private double momentaryActivePower;
		private double minimumActivePower;
		private double maximumActivePower;
		private double averageActivePower;

		private double momentaryReactivePower;
		private double minimumReactivePower;
		private double maximumReactivePower;
		private double averageReactivePower;

		private double energy;

		public double PowerFactor
		{
			get
			{
				// An exact zero check avoids dividing by zero, which happens whenever the
				// momentary current or voltage is zero.
				if (this.ApparentPower == 0.00)
				{
					return 0.00;
				}

				double result = this.momentaryActivePower / this.ApparentPower;

				// The sign follows reactive power: current 20 and voltage 250 give apparent 5,
				// active 3 gives 0.6, and reactive -4 makes it -0.6.
				result = this.momentaryReactivePower >= 0.00 ? result : -result;
				// Clamps to the range -1 to 1, so active 6 over apparent 5 gives 1.2 and returns
				// 1.0.
				result = result > 1.00 ? 1.00 : result;
				result = result < -1.00 ? -1.00 : result;

				return result;
			}
		}

		public double ApparentPower
		{
			get
			{
				// The momentary product is scaled down by 1000, so 10 and 230 give 2.3. It is
				// negative if exactly one input is negative.
				double result = this.momentaryCurrent * this.momentaryVoltage / 1000.00;

				return result;
			}
		}

		public double Tangent
		{
			get
			{
				double result = this.momentaryReactivePower / this.momentaryActivePower;

				// NaN comes from 0/0 when both momentary powers are zero, and Tangent then reports
				// 0.
				if (Double.IsNaN(result))
				{
					result = 0.00;
				}
				else if (Double.IsInfinity(result))
				{
					// Division by zero is capped at plus or minus 99.9.
					result = Double.IsPositiveInfinity(result) ? 99.90 : -99.90;
				}

				return result;
			}
		}

		/// <summary>
		/// Only the momentary voltage, current, active and reactive power below feed the derived
		/// properties.
		/// </summary>
		public double AverageVoltage
		{
			get { return this.averageVoltage; }
			internal set { this.averageVoltage = value; }
		}

		public double MinimumVoltage
		{
			get { return this.minimumVoltage; }
			internal set { this.minimumVoltage = value; }
		}

		public double MaximumVoltage
		{
			get { return this.maximumVoltage; }
			internal set { this.maximumVoltage = value; }
		}

		public double MomentaryVoltage
		{
			get { return this.momentaryVoltage; }
			internal set { this.momentaryVoltage = value; }
		}

		public double AverageCurrent
		{
			get { return this.averageCurrent; }
			internal set { this.averageCurrent = value; }
		}

		public double MinimumCurrent
		{
			get { return this.minimumCurrent; }
			internal set { this.minimumCurrent = value; }
		}

		public double MaximumCurrent
		{
			get { return this.maximumCurrent; }
			internal set { this.maximumCurrent = value; }
		}

		public double MomentaryCurrent
		{
			get { return this.momentaryCurrent; }
			internal set { this.momentaryCurrent = value; }
		}

		public double AverageActivePower
		{
			get { return this.averageActivePower; }
			internal set { this.averageActivePower = value; }
		}

		public double MinimumActivePower
		{
			get { return this.minimumActivePower; }
			internal set { this.minimumActivePower = value; }
		}

		public double MaximumActivePower
		{
			get { return this.maximumActivePower; }
			internal set { this.maximumActivePower = value; }
		}

		public double MomentaryActivePower
		{
			get { return this.momentaryActivePower; }
			internal set { this.momentaryActivePower = value; }
		}

		public double AverageReactivePower
		{
			get { return this.averageReactivePower; }
			internal set { this.averageReactivePower = value; }
		}

		public double MinimumReactivePower
		{
			get { return this.minimumReactivePower; }
			internal set { this.minimumReactivePower = value; }
		}

		public double MaximumReactivePower
		{
			get { return this.maximumReactivePower; }
			internal set { this.maximumReactivePower = value; }
		}

		public double MomentaryReactivePower
		{
			get { return this.momentaryReactivePower; }
			internal set { this.momentaryReactivePower = value; }
		}

		/// <summary>
		/// A single stored energy value with no minimum, maximum or average, and no derived
		/// property uses it.
		/// </summary>
		public double Energy
		{
			get { return this.energy; }
			internal set { this.energy = value; }
		}
	}
}

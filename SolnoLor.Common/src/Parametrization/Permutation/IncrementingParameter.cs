/*
 * Drives one Parameter through the values min, min + step, and so on up to max, writing each value
 * into the wrapped Parameter as it goes. The constructor reads the range and, when step is
 * non-zero, applies min at once. The permutators keep only instances with a non-zero step and call
 * increment to advance, treating its overflow result as a carry to the next parameter.
 */
using SolnoLor.Common.Interfaces;
using System;

namespace SolnoLor.Common.Parametrization.Permutation
{
    /// <summary>
    /// One parameter's sweep range, read from the settings under
    /// SolnoLor/Testing/&lt;path&gt;/start, end and step, each 0 if missing.
    /// </summary>
    public class IncrementingParameter
    {
        public enum SupportedType { 
            INT,//int
            DOUBLE,//double, float, int, uint
        }

        public double min { get; private set; }
        public double step { get; private set; }
        public double max { get; private set; }

        /// <summary>
        /// The last value written to the parameter; it starts at min.
        /// </summary>
        public double actualValue { get; private set; }
         
        public IParameter Parameter { get; private set; }

        public IncrementingParameter(ISettings settings, IParameter parameter)
        {
            this.Parameter = parameter;
            // All three reads share one prefix, so a parameter's range lives in one settings
            // subtree.
            min = settings.getDouble("SolnoLor/Testing/" + parameter.getRelativeXPath() + "/start", 0);
            max = settings.getDouble("SolnoLor/Testing/" + parameter.getRelativeXPath() + "/end", 0);
            step = settings.getDouble("SolnoLor/Testing/" + parameter.getRelativeXPath() + "/step", 0);
            actualValue = min;
            // With step 0 the parameter keeps whatever value it already had, and the permutators
            // discard this instance.
            if (step != 0)
            {
                setParameterValue();
            }
        }

        /// <summary>
        /// Set nextValue and also applies new value to parameter
        /// </summary>
        /// <returns>true if overflow</returns>
        public bool increment() 
        {
            bool overflow = false;
            // Example: min 0, step 0.1 and max 1.0 apply 0.1, 0.2 and so on up to 1.0 over ten
            // calls; the eleventh reaches 1.1, which exceeds max, so 0 is applied and true is
            // returned.
            actualValue = (double)((decimal)actualValue + (decimal)step);
            // Values are accumulated as decimals, so a bound such as max = 1.0 with step 0.1 is
            // reached exactly.
            if ((decimal)actualValue > (decimal)max) 
            {
                actualValue = min; //start on min again, this is also equivalent to a carry on
                overflow = true;
            }
            // The value is written on both paths, so after an overflow the parameter already holds
            // min.
            setParameterValue();
            return overflow;
        }

        /// <summary>
        /// Integral targets are rounded with Math.Round, whose default midpoint rule rounds to
        /// even, so 2.5 becomes 2 and 3.5 becomes 4; float and double take the value unrounded. A
        /// Parameter&lt;bool&gt; matches no branch and is left unchanged.
        /// </summary>
        public void setParameterValue(double value)
        {
            if (Parameter is Parameter<int>)
            {
                Parameter<int> tmp = Parameter as Parameter<int>;
                tmp.Value = (int)Math.Round(value);
            }
            else if (Parameter is Parameter<uint>)
            {
                Parameter<uint> tmp = Parameter as Parameter<uint>;
                tmp.Value = (uint)Math.Round(value);
            }
            else if (this.Parameter is Parameter<float>)
            {
                Parameter<float> tmp = this.Parameter as Parameter<float>;
                tmp.Value = (float)value;
            }
            else if (this.Parameter is Parameter<double>)
            {
                Parameter<double> tmp = this.Parameter as Parameter<double>;
                tmp.Value = (double)value;
            }
            else if (this.Parameter is Parameter<long>)
            {
                Parameter<long> tmp = this.Parameter as Parameter<long>;
                tmp.Value = (long)Math.Round(value);
            }
            else if (this.Parameter is Parameter<UInt64>)
            {
                Parameter<UInt64> tmp = this.Parameter as Parameter<UInt64>;
                tmp.Value = (UInt64)Math.Round(value);
            }
        }

        private void setParameterValue()
        {
            setParameterValue(actualValue);
        }

        /// <summary>
        /// returns parameters value
        /// </summary>
        /// <returns></returns>
        private double getParameter()
        {
            if (Parameter is Parameter<int>)
            {
                return (Parameter as Parameter<int>).Value;
            }
            else if (Parameter is Parameter<uint>)
            {
                return (Parameter as Parameter<uint>).Value;
            }
            else if (this.Parameter is Parameter<float>)
            {
                return (this.Parameter as Parameter<float>).Value;
            }
            else if (this.Parameter is Parameter<double>)
            {
                return (this.Parameter as Parameter<double>).Value;
            }
            else if (this.Parameter is Parameter<long>)
            {
                return (this.Parameter as Parameter<long>).Value;
            }
            else // Parameter<UInt64>
            {
                return (this.Parameter as Parameter<UInt64>).Value;
            }
        }

    }
}

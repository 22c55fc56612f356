/*
 * Arithmetic that treats NaN, and for objects also null or DBNull, as a missing value instead of
 * letting it spread. It also has rounding that carries each remainder on to the next value.
 */
using System;

namespace RalbeNo.Utility
{
    class BMath
    {
        /// <summary>
        /// A missing operand yields the other one, so 2 + NaN is 2; only two missing values give
        /// NaN.
        /// </summary>
        internal static double Add(double a, double b)
        {
            if (Double.IsNaN(b))
                return a;
            if (Double.IsNaN(a))
                return b;
            return a + b;
        }
        internal static object Add(object a, object b)
        {
            if (IsNull(b))
                return a;
            if (IsNull(a))
                return b;
            double doubleA = Convert.ToDouble(a);
            double doubleB = Convert.ToDouble(b);
            if (Double.IsNaN(doubleB))
                return doubleA;
            if (Double.IsNaN(doubleA))
                return doubleB;
            return doubleA + doubleB;
        }
        /// <summary>
        /// A missing a gives -b, so NaN - 3 is -3.
        /// </summary>
        internal static double Subtract(double a, double b)
        {
            if (Double.IsNaN(b))
                return a;
            if (Double.IsNaN(a))
                return Double.IsNaN(b) ? Double.NaN : -b;
            return a - b;
        }
        /// <summary>
        /// Starts from NaN, so an empty or all-NaN array sums to NaN, and [NaN, 2, 3] sums to 5.
        /// </summary>
        internal static double Sum(double[] values)
        {
            double result = Double.NaN;
            for (int i = 0; i < values.Length; ++i)
                result = Add(result, values[i]);
            return result;
        }
        internal static double AbsSum(double[] values)
        {
            double result = Double.NaN;
            for (int i = 0; i < values.Length; ++i)
                result = Add(result, Abs(values[i]));
            return result;
        }
        /// <summary>
        /// Positions where skip is NaN keep their value and take no part in the carried surplus;
        /// skip must be at least as long as values.
        /// </summary>
        internal static void Round(double[] values, double[] skip, int scale)
        {
            double surplus = 0;
            for (int i = 0; i < values.Length; ++i)
                if (!Double.IsNaN(skip[i]))
                    values[i] = Round(ref surplus, values[i], scale);
        }
        internal static void Round(double[] values, int scale)
        {
            double surplus = 0;
            for (int i = 0; i < values.Length; ++i)
                values[i] = Round(ref surplus, values[i], scale);
        }
        /// <summary>
        /// The remainder feeds the next call. At scale 0, the values 0.4, 0.4, 0.4 become 0
        /// (surplus 0.4), then 1 (0.8, surplus -0.2), then 0 (0.2), totalling 1 like 1.2 rounded.
        /// </summary>
        internal static double Round(ref double surplus, double value, int scale)
        {
            double inner = Round(value + surplus, scale);
            surplus = value + surplus - inner;
            return inner;
        }
        internal static bool IsZero(double value, int scale)
        {
            // At scale 2, 0.009 counts as zero and 0.01 does not.
            return Math.Abs(value) < Math.Pow(10.0, -scale);
        }

        internal static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }
        internal static double Round(double notRoundedValue, int scale)
        {
            // Midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3.
            return Math.Round(notRoundedValue, scale, MidpointRounding.AwayFromZero);
        }
        private static double Abs(double a)
        {
            if (Double.IsNaN(a))
                return Double.NaN;
            if (a < 0)
                return -a;
            return a;
        }
    }
}

using System;

using RalbeNo.Utility;

namespace RalbeNo.Controller
{
    ///<summary>EqualAllocation is used to allocate new values to leaf cells evenly.</summary>
    internal class EqualAllocation
    {
        #region Methods

        internal static void Allocate(double[] leaves, double newValue, int scale, bool delta = true)
        {
            if (double.IsNaN(newValue)) throw new InvalidCastException("null allocation.");
            if (leaves == null) throw new InvalidOperationException("no leaves.");

            // Each leaf gets an equal share of the new total; for example, 100 over 4 leaves gives
            // 25 each. An empty array leaves the loop with nothing to do.
            double l = newValue / leaves.Length;
            for (int i = 0; i < leaves.Length; i++)
                if (delta)
                    leaves[i] = BMath.Subtract(l, leaves[i]);
                else
                    leaves[i] = l;
            // Rounding happens after every leaf is set, so the rounded leaves may not add back
            // exactly to newValue.
            BMath.Round(leaves, scale);
        }
        #endregion Methods
    }

    ///<summary>EqualIncrement is used to increment new values to leaf cells evenly.</summary>
    internal class EqualIncrement
    {
        #region Methods

        internal static void Allocate(double[] leaves, double newValue, int scale, bool delta = true)
        {
            if (double.IsNaN(newValue)) throw new InvalidCastException("null allocation.");
            if (leaves == null) throw new InvalidOperationException("no leaves.");

            double s = BMath.Sum(leaves);
            // The gap between the new total and the current sum is split evenly; for example,
            // leaves 10, 20 and 30 (sum 60) with a new total of 90 give 10 per leaf.
            double l = BMath.Subtract(newValue, s) / leaves.Length;

            for (int i = 0; i < leaves.Length; i++)
                if (delta)
                    leaves[i] = l;
                else
                    leaves[i] = leaves[i] + l;
            BMath.Round(leaves, scale);
        }
        #endregion Methods
    }

    ///<summary>ReplicateAllocation is used to allocate new values to leaf cells by repeating.</summary>
    internal class ReplicateAllocation
    {
        #region Methods

        internal static void Allocate(double[] leaves, double newValue, int scale, bool delta = true)
        {
            if (double.IsNaN(newValue)) throw new InvalidCastException("null allocation.");
            if (leaves == null) throw new InvalidOperationException("no leaves.");

            // return value if leaf is non-consolidated and non-numeric. 
            double l = BMath.Round(newValue, scale);
            for (int i = 0; i < leaves.Length; i++)
                if (delta)
                    leaves[i] = BMath.Subtract(l, leaves[i]);
                else
                    leaves[i] = l;
        }
        #endregion Methods
    }

    ///<summary>WeightedAllocation is used to allocate new values to leaf cells using weights.</summary>
    internal class WeightedAllocation
    {
        #region Methods

        internal static void Allocate(double[] leaves, double[] weights, double newValue, int scale, bool delta = true)
        {
            if (double.IsNaN(newValue)) throw new InvalidCastException("null allocation.");
            if (leaves == null) throw new InvalidOperationException("no leaves.");

            // all leaves will be used to calculate if weights are not given.
            if (weights == null) weights = leaves;

            double sum = BMath.Sum(weights);

            // get replicate values if non-numeric value exists in weights, which means replication is required.
            if (double.IsNaN(sum))
            {
                // A NaN in the weights sends the whole newValue through an even split instead.
                EqualAllocation.Allocate(leaves, newValue, scale, delta);
                return;
            }

            // update weights.
            if (BMath.IsZero(sum, scale))
            {
                if (!BMath.IsZero(BMath.AbsSum(weights), scale))
                    throw new InvalidOperationException("unsupported weights distribution");

                // 0,0,0 -> 1, 1, 1 for leaves whose weights are 0.
                weights = new double[leaves.Length];
                for (int n = 0; n < leaves.Length; n++)
                    if (BMath.IsZero(weights[n], scale))
                        weights[n] = 1.0d;
                sum = BMath.Sum(weights);
            }

            // allocate
            //  calculate sum of the leaf values which are not allocated.
            double nonAlloc = Double.NaN;
            // Leaves whose weight is NaN keep their value (in delta mode NaN, no change). Their sum
            // is taken out of newValue so the weighted leaves share only the remainder.
            for (int n = 0; n < leaves.Length; n++)
                if (double.IsNaN(weights[n]))
                    nonAlloc = BMath.Add(nonAlloc, leaves[n]);

            //  change newValue as the difference between original and allocated value
            newValue = BMath.Subtract(newValue, nonAlloc);

            // update calculations
            for (int n = 0; n < leaves.Length; n++)
            {
                // Each weighted leaf gets its proportional share; for example, weights 1 and 3
                // with newValue 100 give 25 and 75.
                if (!double.IsNaN(weights[n]))
                    if (delta)
                        leaves[n] = BMath.Subtract((newValue * (weights[n] / sum)), leaves[n]);
                    else
                        leaves[n] = newValue * (weights[n] / sum);
                else if (delta)
                    leaves[n] = double.NaN;
            }

            // round the result.
            BMath.Round(leaves, weights, scale);
        }
        #endregion Methods
    }

    ///<summary>WeightedIncrement is used to increment new values to leaf cells by sort of weights.</summary>
    internal class WeightedIncrement
    {
        #region Methods

        internal static void Allocate(double[] leaves, double[] weights, double newValue, int scale, bool deltaOut = true)
        {
            if (double.IsNaN(newValue)) throw new InvalidCastException("null allocation.");
            if (leaves == null) throw new InvalidOperationException("no leaves.");

            // all leaves will be used to calculate if weights are not given.
            if (weights == null) weights = leaves;

            double sum = BMath.Sum(weights);

            // get replicate values if non-numeric value exists in weights, which means replication is required.
            if (double.IsNaN(sum))
            {
                // Weights that are all NaN send the change through an even increment instead.
                EqualIncrement.Allocate(leaves, newValue, scale, deltaOut);
                return;
            }

            // update weights.
            if (BMath.IsZero(sum, scale))
            {
                if (!BMath.IsZero(BMath.AbsSum(weights), scale))
                    throw new InvalidOperationException("unsupported weights distribution");

                // 0,0,0 -> 1, 1, 1 for leaves whose weights are 0.
                weights = new double[leaves.Length];
                for (int n = 0; n < leaves.Length; n++)
                    if (BMath.IsZero(weights[n], scale))
                        weights[n] = 1.0d;
                sum = BMath.Sum(weights);
            }

            // calculate old leaf value
            double oldValue = BMath.Sum(leaves);

            // allocate
            //  calculate sum of the leaf values which are not allocated.
            double nonAlloc = Double.NaN;
            for (int n = 0; n < leaves.Length; n++)
                if (double.IsNaN(weights[n]))
                    nonAlloc = BMath.Add(nonAlloc, leaves[n]);

            //  change newValue as the difference between original and allocated value
            newValue = BMath.Subtract(newValue, nonAlloc);
            // Both totals drop the unweighted leaves, so the change applies only to the leaves
            // that have weights.
            oldValue = BMath.Subtract(oldValue, nonAlloc);

            // difference between new and old value
            double changed = BMath.Subtract(newValue, oldValue);

            // update calculations
            for (int n = 0; n < leaves.Length; n++)
            {
                if (!double.IsNaN(weights[n]))
                    if (deltaOut)
                        leaves[n] = changed * (weights[n] / sum);
                    else
                        leaves[n] = leaves[n] + changed * (weights[n] / sum);
                else if (deltaOut)
                    leaves[n] = double.NaN;
            }

            // round the result.
            BMath.Round(leaves, weights, scale);
        }
        #endregion Methods
    }
}

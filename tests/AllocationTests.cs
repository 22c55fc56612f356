/*
 * Checks the allocation rules through their results. Each call overwrites the leaf array with
 * every leaf's change, or with the new values when the trailing flag is false. The tests cover the
 * equal, increment, replicate and weighted rules, missing, NaN and all-zero weights, inputs that
 * are refused, and rounding that must keep the total.
 */
using System;
using RalbeNo.Controller;
using Xunit;

namespace RalbeNo.Tests
{
    /// <summary>The allocation rules that writing back an edit rests on: each gives the change per leaf.</summary>
    public class AllocationTests
    {
        [Fact]
        public void EqualRulesSplitTheNewTotalOrItsIncrement()
        {
            // Leaves 10, 20 and 30 sum to 60. Equal allocation splits the new total 90 into 30
            // each and gives the changes 20, 10 and 0.
            double[] leaves = { 10, 20, 30 };
            EqualAllocation.Allocate(leaves, 90, 0);
            Assert.Equal(new double[] { 20, 10, 0 }, leaves);

            // Equal increment splits only the rise 90 - 60 = 30, giving 10 per leaf.
            leaves = new double[] { 10, 20, 30 };
            EqualIncrement.Allocate(leaves, 90, 0);
            Assert.Equal(new double[] { 10, 10, 10 }, leaves);

            // Replicate sets every leaf to 5, so 1 and 2 change by 4 and 3.
            leaves = new double[] { 1, 2 };
            ReplicateAllocation.Allocate(leaves, 5, 0);
            Assert.Equal(new double[] { 4, 3 }, leaves);
        }

        [Fact]
        public void WeightedRulesFollowTheWeights()
        {
            // The weights 1 and 3 split 400 into 100 and 300, so the changes are 0 and 100.
            double[] leaves = { 100, 200 };
            WeightedAllocation.Allocate(leaves, new double[] { 1, 3 }, 400, 0);
            Assert.Equal(new double[] { 0, 100 }, leaves);

            // The rise 60 - 40 = 20 is split 1:3, giving 5 and 15.
            leaves = new double[] { 10, 30 };
            WeightedIncrement.Allocate(leaves, new double[] { 1, 3 }, 60, 0);
            Assert.Equal(new double[] { 5, 15 }, leaves);

            // Without weights the leaves weigh themselves; all-zero weights split evenly.
            leaves = new double[] { 10, 30 };
            // With no weights, 80 is split 10:30 into 20 and 60, giving changes of 10 and 30.
            // All-zero weights give 40 each, so the changes are 30 and 10.
            WeightedAllocation.Allocate(leaves, null, 80, 0);
            Assert.Equal(new double[] { 10, 30 }, leaves);
            leaves = new double[] { 10, 30 };
            WeightedAllocation.Allocate(leaves, new double[] { 0, 0 }, 80, 0);
            Assert.Equal(new double[] { 30, 10 }, leaves);
        }

        [Fact]
        public void NaNWeightsKeepTheirLeafOrSplitEvenly()
        {
            // A leaf without a weight keeps its value (no change), and the others share what is left.
            double[] leaves = { 10, 20, 30 };
            // The NaN-weighted leaf keeps its 20, and the other two share 80 as 40 each, so the
            // changes are 30 and 10. In the increment rule they share the rise 40 as 20 each.
            WeightedAllocation.Allocate(leaves, new[] { 1, double.NaN, 1 }, 100, 0);
            Assert.Equal(new double[] { 30, double.NaN, 10 }, leaves);
            leaves = new double[] { 10, 20, 30 };
            WeightedIncrement.Allocate(leaves, new[] { 1, double.NaN, 1 }, 100, 0);
            Assert.Equal(new double[] { 20, double.NaN, 20 }, leaves);

            // With every weight NaN, 60 is split evenly into 30 and 30, so the changes are 20 and
            // 0.
            leaves = new double[] { 10, 30 };
            WeightedAllocation.Allocate(leaves, new[] { double.NaN, double.NaN }, 60, 0);
            Assert.Equal(new double[] { 20, 0 }, leaves);

            // Out of delta mode they give the new values: split anew, or incremented evenly.
            leaves = new double[] { 10, 30 };
            // With the flag false the same split gives the new values 30 and 30. The increment
            // rule adds 20 / 2 = 10 to each, giving 20 and 40.
            WeightedAllocation.Allocate(leaves, new[] { double.NaN, double.NaN }, 60, 0, false);
            Assert.Equal(new double[] { 30, 30 }, leaves);
            leaves = new double[] { 10, 30 };
            WeightedIncrement.Allocate(leaves, new[] { double.NaN, double.NaN }, 60, 0, false);
            Assert.Equal(new double[] { 20, 40 }, leaves);
        }

        [Fact]
        public void WeightsThatSumToZeroAreRefused()
        {
            Assert.Throws<InvalidOperationException>(() => WeightedAllocation.Allocate(new double[] { 1, 2 }, new double[] { 1, -1 }, 10, 0));
            Assert.Throws<InvalidOperationException>(() => WeightedIncrement.Allocate(new double[] { 1, 2 }, new double[] { 1, -1 }, 10, 0));
            Assert.Throws<InvalidCastException>(() => EqualAllocation.Allocate(new double[] { 1 }, double.NaN, 0));
        }

        [Fact]
        public void RoundingKeepsTheTotal()
        {
            // With 0 as the last argument the parts are whole: 100 over three leaves gives 33, 34
            // and 33, so the sum stays 100. With 3 the parts must still sum to 1 to nine places.
            double[] leaves = new double[3];
            EqualAllocation.Allocate(leaves, 100, 0);
            Assert.Equal(new double[] { 33, 34, 33 }, leaves);

            leaves = new double[3];
            EqualAllocation.Allocate(leaves, 1, 3);
            Assert.Equal(1.0, leaves[0] + leaves[1] + leaves[2], 9);
        }
    }
}

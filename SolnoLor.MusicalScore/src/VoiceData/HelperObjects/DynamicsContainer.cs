/*
 * Wraps a single dynamic marking, either gradual or instantaneous, together with its staff number,
 * so both kinds can be kept in one list. That list can then be sorted by when each marking occurs
 * in the score. Ordering reads the absolute timestamp of the multi-expression each marking belongs
 * to.
 */
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using System;

namespace SolnoLor.MusicalScore.VoiceData.HelperObjects {

    public class DynamicsContainer : IComparable<DynamicsContainer> {
        public DynamicsContainer(ContinuousDynamicExpression continuousDynamicExpression, int staffNumber) {
            ContinuousDynamicExpression = continuousDynamicExpression;
            StaffNumber = staffNumber;
        }

        public DynamicsContainer(InstantaniousDynamicExpression instantaniousDynamicExpression, int staffNumber) {
            InstantaniousDynamicExpression = instantaniousDynamicExpression;
            StaffNumber = staffNumber;
        }

        public ContinuousDynamicExpression ContinuousDynamicExpression { get; set; }

        public InstantaniousDynamicExpression InstantaniousDynamicExpression { get; set; }

        public int StaffNumber { get; set; }

        /// <summary>
        /// Prefers the continuous expression's start multi-expression when both are set; returns
        /// null when neither is.
        /// </summary>
        public MultiExpression parMultiExpression() {
            if (this.ContinuousDynamicExpression != null) {
                return this.ContinuousDynamicExpression.StartMultiExpression;
            } else if (this.InstantaniousDynamicExpression != null) {
                return this.InstantaniousDynamicExpression.ParentMultiExpression;
            }

            return null;
        }

        public int CompareTo(DynamicsContainer other) {
            // Both containers need a marking whose parent multi-expression is set, since the
            // timestamp is read from it without a null check; equal timestamps compare as 0.
            var thisTimestamp = parMultiExpression().AbsoluteTimestamp.RealValue;
            var otherTimestamp = other.parMultiExpression().AbsoluteTimestamp.RealValue;

            if (thisTimestamp > otherTimestamp) {
                return 1;
            } else if (thisTimestamp < otherTimestamp) {
                return -1;
            } else {
                return 0;
            }
        }
    }
}

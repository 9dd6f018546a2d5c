/*
 * Defines the following-mode and key-shift validation states. Several names share one value, so a
 * switch or ToString cannot tell aliases apart.
 */
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.DataObjects
{
    public enum FollowingMode
    {
        None = 0,
        normal = 10, searching = 20, searchAndKeyshiftSearch = 30,
        /// <summary>
        /// ReverseSearchFollowing through EnrolledSelection take their own values, 40 to 80, and
        /// alias none of the lowercase names.
        /// </summary>
        NormalFollowing = normal, SearchFollowing = searching, Search = searching, ReverseSearchFollowing = 40, Heuristic = 50, OnTheFly = 60, Deterministic = 70, EnrolledSelection = 80,
    }
    public enum KeyShiftValidationState
    {
        initial = 10, unsure = 20, validated = 30,
        NoShift = initial, Unknown = initial, ValidatingMinusOne = unsure, Validated = validated,
    }
}

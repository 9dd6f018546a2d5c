/*
 * Holds a fixed palette of static PSColor values for rendering, plus ColorsDict, which maps each
 * listed RenderStyle to one of them. Several styles share one colour instance, such as playback
 * and PlaybackCursor. No instance state is used.
 */
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.Graphical.Rendering
{
    public class ColorMapper {
        public ColorMapper() {}

        /// <summary>
        /// PlaybackCursor and FollowingCursor repeat PB_ActionColor's three components, each with a
        /// different extra leading component.
        /// </summary>
        public static PSColor PB_ActionColor = new PSColor(31, 214, 164);
        public static PSColor PlaybackCursor = new PSColor(204, 31, 214, 164);
        public static PSColor FollowingCursor = new PSColor(96, 31, 214, 164);

        public static PSColor ScrollIndicatorColor = new PSColor(255, 170, 170, 170);
        public static PSColor SplitScreenLineColor = new PSColor(255, 60, 100, 135); 

        public static PSColor GreyOverlayColor = new PSColor(200, 255, 255, 255);
        public static PSColor HighlightColor = new PSColor(100, 255, 241, 130);
        public static PSColor MeasureErrorColor = new PSColor(255, 255, 170, 170);

        public static PSColor Disabled = new PSColor(225, 225, 225);


        /// <summary>
        /// These three colours are not referenced by ColorsDict.
        /// </summary>
        public static PSColor PB_IPM_Missed = new PSColor(255, 59, 48);
        public static PSColor PB_IPM_Ok = new PSColor(255, 149, 0);
        public static PSColor PB_IPM_Perfect = new PSColor(76, 217, 100);


        public static PSColor Debug1 = new PSColor(200, 0, 140);
        public static PSColor Debug2 = new PSColor(100, 100, 200);
        public static PSColor Debug3 = new PSColor(0, 50, 140);

        /// <summary>
        /// Static initializers run in textual order, so this dictionary must stay below the fields
        /// it reads, or it would capture nulls. It stores the references present at type
        /// initialization, so later reassignment of a public static field does not change its
        /// entry. Looking up an unlisted style with the indexer throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<RenderStyle, PSColor> ColorsDict { get; private set; } = new Dictionary<RenderStyle, PSColor>() {
            {RenderStyle.BlackFill, PSColor.Black},
            {RenderStyle.FollowingCursor, FollowingCursor},
            {RenderStyle.AlternativeFollowingCursor, new PSColor(255, 200, 200, 200)},
            {RenderStyle.PlaybackCursor, PlaybackCursor},
            {RenderStyle.HighlightFill, HighlightColor},
            {RenderStyle.MeasureErrorFill, MeasureErrorColor},
            {RenderStyle.Selected, PSColor.DeepSkyBlue},
            {RenderStyle.StartEndMarker, PB_ActionColor },
            {RenderStyle.ScrollIndicator, ScrollIndicatorColor },
            {RenderStyle.DebugColor1, Debug1 },
            {RenderStyle.DebugColor2, Debug2 },
            {RenderStyle.DebugColor3, Debug3 },
            {RenderStyle.SplitScreenDivision, SplitScreenLineColor },
            {RenderStyle.GreyTransparentFill, GreyOverlayColor },
            {RenderStyle.WhiteFill, PSColor.White },
            {RenderStyle.PelledexWatermark, PSColor.White },
            {RenderStyle.playback, PlaybackCursor },
            {RenderStyle.pause, FollowingCursor },
            {RenderStyle.Bumper, Disabled },
            {RenderStyle.SelectionBumper, PB_ActionColor },
            {RenderStyle.SelectionSupportingStaff, HighlightColor },
            {RenderStyle.Mirrored, GreyOverlayColor },
        };
    }
}

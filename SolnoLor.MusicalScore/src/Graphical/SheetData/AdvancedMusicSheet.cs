/*
 * Keeps the on-screen selection start and end markers of a rendered score in step with the
 * selection timestamps stored on the parent music sheet. A timestamp comes in from a click, a
 * caller or the stored sheet values, and calculateXPositionFromTimestamp turns it into an
 * x-position and the music system it falls in. A marker object is then built for that system, and
 * the affected systems are flagged for redraw. After each reCalculate the markers are rebuilt from
 * the stored timestamps, because the layout they were placed on may have changed.
 */
using System;
using System.Reflection;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.Graphical.Selection;
using SolnoLor.MusicalScore.Graphical.GraphicalInstructions;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.SheetData
{
    public class AdvancedMusicSheet : GraphicalMusicSheet
    {

        public AdvancedMusicSheet(MusicSheet musicSheet, MusicSheetCalculator calculator) : base(musicSheet, calculator)
        {
            // Re-applies the sheet's stored selection start, which writes it back to the sheet,
            // and builds a start marker if the timestamp maps to a system.
            setSelectionStartSymbol(musicSheet.SelectionStart);
        }

        /// <summary>
        /// Remembered so that when the start marker moves to another system, the system that showed
        /// the old marker can also be flagged for redraw.
        /// </summary>
        public MusicSystem CurrentStartSymbolSystem { get; private set; }

        public MusicSystem CurrentEndSymbolSystem { get; private set; }
        public Fraction LastEndSymbolTimeStamp { get; set; }

        public override void reCalculate()
        {
            base.reCalculate();
            // Runs after the base layout pass, because marker positions come from the new system
            // layout and the old symbols may point at systems that were rebuilt.
            updateSelectionIndicators();
        }

        public GraphicalClefInstruction tryGetClickedClef(PointF_2D positionOnMusicSheet)
        {
            try
            {
                // Passes 7 and 7 to the nearest-object search; a null result or any exception both
                // return null, so callers only need to test for null.
                var nearestGraphicalElement = getNearestGraphicalObject<GraphicalClefInstruction>(positionOnMusicSheet, 7, 7);
                return nearestGraphicalElement;
            }
            catch (Exception e)
            {
                var methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error,
                                    $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                                    "positionOnMusicSheet: " + positionOnMusicSheet,
                                    e);
                return null;
            }

        }

        public void trySetSelectionStart(PointF_2D positionOnMusicSheet)
        {
            try
            {
                GraphicalStaffEntry nearestGraphicalStaffEntry = getNearestGraphicalObject<GraphicalStaffEntry>(
                     positionOnMusicSheet, 10, 10);
                // A click with no staff entry nearby leaves the current selection untouched.
                if (nearestGraphicalStaffEntry == null)
                    return;
                setSelectionStartSymbol(nearestGraphicalStaffEntry.getAbsoluteTimestamp());
            }
            catch (Exception e)
            {
                var methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error,
                                    $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                                    "positionOnMusicSheet: " + positionOnMusicSheet,
                                    e);
            }
        }

        public void setSelectionStartSymbol(Fraction absoluteTimestamp)
        {
            // The timestamp is stored on the sheet before the lookup, so it is kept even when no
            // system is found and no new marker is drawn.
            ParentMusicSheet.SelectionStart = absoluteTimestamp;
            (float xPos, MusicSystem parentSystem) = calculateXPositionFromTimestamp(absoluteTimestamp);
            if (parentSystem == null)
                return;
            SelectionStartSymbol = new SelectionStartSymbol(parentSystem, xPos);
            parentSystem.NeedsToBeRedrawn = true;
            // The new system is always flagged, and the previous one is flagged only when it
            // differs, so a marker that moves between systems is redrawn in both.
            if (CurrentStartSymbolSystem != null && CurrentStartSymbolSystem != parentSystem)
            {
                CurrentStartSymbolSystem.NeedsToBeRedrawn = true;
            }
            CurrentStartSymbolSystem = parentSystem;
        }

        public void setSelectionEndSymbol(Fraction absoluteTimestamp)
        {
            // The old end system is flagged before anything else, so it is redrawn even when the
            // end marker is being cleared with null.
            if (CurrentEndSymbolSystem != null)
            {
                CurrentEndSymbolSystem.NeedsToBeRedrawn = true;
            }
            ParentMusicSheet.SelectionEnd = absoluteTimestamp;
            // A null timestamp clears only the marker; CurrentEndSymbolSystem still names the last
            // system that showed one.
            if(absoluteTimestamp == null)
            {
                SelectionEndSymbol = null;
                return;
            }
            (float xPos, MusicSystem parentSystem) = calculateXPositionFromTimestamp(absoluteTimestamp);
            if (parentSystem == null)
                return;
            parentSystem.NeedsToBeRedrawn = true;
            CurrentEndSymbolSystem = parentSystem;
            SelectionEndSymbol = new SelectionEndSymbol(parentSystem, xPos);
        }

        private void updateSelectionIndicators()
        {
            try
            {
                setSelectionStartSymbol(ParentMusicSheet.SelectionStart);
                setSelectionEndSymbol(ParentMusicSheet.SelectionEnd);
            }
            catch (Exception e)
            {
                var methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Warning,
                                    $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                                    e);
                // Start is set before end, and on any failure only the start symbol is dropped;
                // the end symbol is left as it was.
                SelectionStartSymbol = null;
            }
        }
    }
}

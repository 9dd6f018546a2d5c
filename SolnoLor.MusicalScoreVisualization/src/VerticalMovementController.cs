/*
 * Keeps a vertically scrolling score view in step with the playback cursor and moves it system by
 * system on manual commands. scorePositionChanged forwards cursor updates to the rendering manager
 * only when the display is locked to the cursor and no touch is active. In MIDI mode, forwarding
 * also waits until a countdown started by a system change has run out.
 * resetToStartPositionOccurred clears that countdown and the tracked system. The manual moves find
 * the systems inside the current viewing region, pick a target from the list of all systems across
 * pages, and scroll so the target sits one eighth of the view height below the top edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScoreVisualization
{
    public class VerticalMovementController : DisplayMovementController
    {
        /// <summary>
        /// Holds the system the cursor was last reported on in MIDI mode, with the number of
        /// further updates to wait before following the cursor again.
        /// </summary>
        protected MusicSystem currentSystem;
        protected int currentSystemPositionCount;

        public VerticalMovementController(ISolnoLorInterface solnoLorInterface, MusicSheetDisplayLogic logic) : base(solnoLorInterface, logic)
        {
        }

        public override void resetToStartPositionOccurred()
        {
            currentSystemPositionCount = 0;
            currentSystem = null;
        }
        
        /// <summary>
        /// In MIDI mode, a move to a new system sets the countdown to 20, and each update on the
        /// same system lowers it by one; updates are forwarded once it is 0 or less. For example,
        /// after a system change, the 20th following update on that system brings the count to 0
        /// and is forwarded. Outside MIDI mode the counter is left unchanged.
        /// </summary>
        public override void scorePositionChanged(PointF_2D upperCursorPoint, Fraction enrolledTimeStamp, Fraction sheetTimestamp, MusicSystem curSystem, bool resetOccurred) 
        {
            if (((ICoreStateReporter)solnoLorInterface).Mode == PsMode.Midi)
            {
                if (currentSystem != curSystem)
                {
                    // The first system seen after a reset starts no countdown, so the view follows
                    // at once.
                    if (currentSystem != null)
                    {
                        currentSystemPositionCount = 20;
                    }
                    currentSystem = curSystem;
                } else
                {
                    currentSystemPositionCount--;
                }
            }
            if (currentSystemPositionCount <= 0)
            {
                if (curSystem != null && logic.LockDisplayToCursor && !logic.RenderingManager.TouchActive)
                {
                    logic.RenderingManager.scorePositionChanged(upperCursorPoint, enrolledTimeStamp, sheetTimestamp, curSystem, resetOccurred, true);
                }
            }
            
        }

        /// <summary>
        /// Builds a box covering the current viewing region, collects the systems inside it on all
        /// pages, and targets the last one.
        /// </summary>
        public override void manualMoveForward()
        {
            if (logic.GraphicalMusicSheet == null) return;

            BoundingBox psi = new BoundingBox(null, null, false);
            psi.AbsolutePosition = logic.RenderingManager.MainViewingRegion.UpperLeftPositionInUnits;
            psi.BorderRight = logic.RenderingManager.MainViewingRegion.ViewRegionInUnits.Width;
            psi.BorderBottom = logic.RenderingManager.MainViewingRegion.ViewRegionInUnits.Height;
            List<MusicSystem> systemsInPage = logic.GraphicalMusicSheet.MusicPages.SelectMany(p => p.PositionAndShape.getObjectsInRegion<MusicSystem>(psi, false)).ToList();

            if (systemsInPage.Count > 0)
            {
                MusicSystem lastSystemInPage = systemsInPage.Last();
                // Indices and targets are taken from the systems of all pages, in page order.
                List<MusicSystem> allSystems = logic.GraphicalMusicSheet.MusicPages.SelectMany(p => p.MusicSystems).ToList();
                int indexOfSystem = allSystems.IndexOf(lastSystemInPage);
                // If the last system in view lies inside the view box, the next system becomes the
                // target. For example, if index 4 is the last system in view and it lies inside
                // the box, the view moves to index 5.
                if (psi.liesInsideBorders(lastSystemInPage.PositionAndShape))
                {
                    indexOfSystem++;
                }

                // The index is clamped, so at the last system of the sheet the view stays on that
                // system.
                MusicSystem next = allSystems[Math.Min(indexOfSystem, allSystems.Count - 1)];
                logic.RenderingManager.setYOffset(next.PositionAndShape.AbsolutePosition.Y - (logic.RenderingManager.MainViewingRegion.ViewRegionInUnits.Height / 8), true);
            }

        }

        /// <summary>
        /// Starts from the first system in view and steps back one if that system lies inside the
        /// view box. It then steps back by the number of systems in view minus one, so roughly one
        /// screenful is skipped.
        /// </summary>
        public override void manualMoveBackward()
        {
            if (logic.GraphicalMusicSheet == null) return;

            BoundingBox psi = new BoundingBox(null, null, false);
            psi.AbsolutePosition = logic.RenderingManager.MainViewingRegion.UpperLeftPositionInUnits;
            psi.BorderRight = logic.RenderingManager.MainViewingRegion.ViewRegionInUnits.Width;
            psi.BorderBottom = logic.RenderingManager.MainViewingRegion.ViewRegionInUnits.Height;
            List<MusicSystem> systemsInPage = logic.GraphicalMusicSheet.MusicPages.SelectMany(p => p.PositionAndShape.getObjectsInRegion<MusicSystem>(psi, false)).ToList();
            List<MusicSystem> systemsInBoundsOfViewport = logic.GraphicalMusicSheet.MusicPages.SelectMany(p => p.PositionAndShape.getObjectsInRegion<MusicSystem>(psi)).ToList();
            if (systemsInPage.Count > 0)
            {
                MusicSystem firstSystemInPage = systemsInPage.First();
                List<MusicSystem> allSystems = logic.GraphicalMusicSheet.MusicPages.SelectMany(p => p.MusicSystems).ToList();
                int indexOfSystem = allSystems.IndexOf(firstSystemInPage);
                if (psi.liesInsideBorders(firstSystemInPage.PositionAndShape))
                {
                    indexOfSystem--;
                }

                int currentViewStart = 0;
                // For example, with the first system at index 6 inside the box and 3 systems in
                // bounds, the index becomes 5 and the start is 5-3+1=3. With fewer than two
                // systems in bounds, only the single step back is applied.
                if (systemsInBoundsOfViewport.Count >= 2)
                {
                    currentViewStart = (indexOfSystem - systemsInBoundsOfViewport.Count) + 1;
                } else
                {
                    currentViewStart = indexOfSystem;
                }
       
                // Negative starts are clamped to the first system of the sheet.
                MusicSystem previous = allSystems[Math.Max(currentViewStart, 0)];
                logic.RenderingManager.setYOffset(previous.PositionAndShape.AbsolutePosition.Y - (logic.RenderingManager.MainViewingRegion.ViewRegionInUnits.Height / 8), true);
            }

        }
    }
}

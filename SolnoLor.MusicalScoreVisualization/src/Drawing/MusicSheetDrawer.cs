/*
 * Walks a GraphicalMusicSheet and issues the drawing calls for it. Subclasses render the
 * individual elements (symbols, measures, braces, selection symbols, scroll indicator) through the
 * abstract hooks. DrawingParameters holds the on/off switches for overlays, and the constructor
 * picks a preset depending on whether the drawer makes preview images. drawSheet must run first,
 * because it stores the sheet and its engraving rules in fields that the other drawing methods
 * read. Control then flows from the sheet to its visible pages, their visible systems, each
 * system's components, its staff lines and their measures; cursors and the scroll indicator are
 * issued after all pages.
 */
using System;
using SolnoLor;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.Expressions;
using SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.Graphical.MusicSystemElements;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.Selection;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Graphical.StaffLineElements;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using GraphicalLine = SolnoLor.RenderingCommon.Graphical.Primitives.GraphicalLine;


namespace SolnoLor.MusicalScoreVisualization.Drawing
{
    /// <summary>
    /// Flags that MusicSheetDrawer checks before drawing each kind of overlay. Each preset method
    /// below assigns all nine flags, so calling a preset overrides any flag set individually before
    /// it.
    /// </summary>
    public class DrawingParameters
    {
        public bool DrawHighlights { get; set; }
        public bool DrawErrors { get; set; }
        /// <summary>
        /// Only this flag starts true; the others start false until a preset or a setter changes
        /// them.
        /// </summary>
        public bool DrawSelectionStartSymbol { get; set; } = true;
        public bool DrawSelectionEndSymbol { get; set; }
        public bool DrawCursors { get; set; }
        public bool DrawActivitySymbols { get; set; }
        public bool DrawScrollIndicator { get; set; }
        public bool DrawComments { get; set; }
        public bool DrawMarkedAreas { get; set; }

        /// <summary>
        /// Interactive preset, applied by the MusicSheetDrawer constructor to drawers that are not
        /// preview-image drawers. It turns cursors, selection symbols, highlights, activity symbols
        /// and the scroll indicator on but keeps errors, comments and marked areas off.
        /// </summary>
        public void setForAllOn()
        {
            DrawHighlights = true;
            DrawSelectionStartSymbol = true;
            DrawSelectionEndSymbol = true;
            DrawCursors = true;
            DrawActivitySymbols = true;
            DrawScrollIndicator = true;
            DrawErrors = false;
            DrawComments = false;
            DrawMarkedAreas = false;
        }

        /// <summary>
        /// Thumbnail mode turns every overlay off.
        /// </summary>
        public void setForThumbmail()
        {
            DrawHighlights = false;
            DrawErrors = false;
            DrawSelectionStartSymbol = false;
            DrawSelectionEndSymbol = false;
            DrawCursors = false;
            DrawActivitySymbols = false;
            DrawScrollIndicator = false;
            DrawComments = false;
            DrawMarkedAreas = false;
        }

        /// <summary>
        /// Unlike setForAllOn, this preset turns comments and marked areas on, and turns highlights
        /// and staff activity symbols off.
        /// </summary>
        public void setForLeadsheet()
        {
            DrawHighlights = false;
            DrawErrors = false;
            DrawSelectionStartSymbol = true;
            DrawSelectionEndSymbol = true;
            DrawCursors = true;
            DrawActivitySymbols = false;
            DrawScrollIndicator = true;
            DrawComments = true;
            DrawMarkedAreas = true;
        }
    }

    /// <summary>
    /// Decides what is drawn and in which order, and keeps the sheet being drawn and its rules in
    /// fields between calls. Concrete subclasses supply the rendering of each element through the
    /// abstract methods.
    /// </summary>
    public abstract class MusicSheetDrawer : Drawer
    {
        public DrawingParameters DrawingParameters { get; } = new DrawingParameters();
        /// <summary>
        /// Taken from the parent music sheet by drawSheet. It is null until drawSheet has run with
        /// a non-null sheet, and drawOctaveShift reads it for line width and hook length.
        /// </summary>
        protected EngravingRules rules;
        /// <summary>
        /// Holds the sheet passed to the latest drawSheet call. LeadSheet,
        /// drawMusicSystemComponents and drawErroneousMeasures dereference it, so they only work
        /// after drawSheet has stored a non-null sheet.
        /// </summary>
        protected GraphicalMusicSheet graphicalMusicSheet;
        /// <summary>
        /// Queried for the current mode and pitch-monitor state when choosing staff activity
        /// symbols.
        /// </summary>
        protected readonly ICoreStateReporter core;
        /// <summary>
        /// When false, no staff gets the playback style in MIDI mode, even if it is audible.
        /// </summary>
        bool hasSoundOutput;

        protected abstract void drawSplitScreenLine();
        protected abstract void drawScrollIndicator();

        protected abstract void drawSelectionStartSymbol(SelectionStartSymbol symbol);

        protected abstract void drawSelectionEndSymbol(SelectionEndSymbol symbol);

        protected abstract void renderSystemToScreen(MusicSystem system);
        protected abstract void drawMeasure(GraphicalMeasure measure);
        protected abstract void drawSkyLine(StaffLine staffLine);
        protected abstract void drawBottomLine(StaffLine staffLine);
        protected abstract void drawInstrumentBrace(GraphicalObject bracket, MusicSystem system);
        protected abstract void drawGroupBracket(GraphicalObject bracket, MusicSystem system);
        protected abstract void drawContinuousDynamic(GraphicalContinuousDynamicExpression expression, PointF_2D absolute);
        /// <summary>
        /// Every call in this class relies on the defaults: scale 1, layer 6 and no explicit color.
        /// </summary>
        protected abstract void drawSymbol(MusicSymbol symbol, MusicSymbolDrawingStyle symbolStyle, PointF_2D position, float scalingFactor = 1, int layer = 6, PSColor? color = null);


        /// <summary>
        /// Preview-image drawers get the all-off thumbnail preset and all others get the
        /// interactive preset. SplitScreenLineColor starts at -1.
        /// </summary>
        protected MusicSheetDrawer(ICoreStateReporter core, ICanvasRenderer renderer, ITextMeasurer textMeasurer, FontInfo fontInfo, bool isPreviewImageDrawer = false, bool hasSoundOutput = true) : base(renderer, textMeasurer)
        {
            this.core = core;
            this.hasSoundOutput = hasSoundOutput;
            SplitScreenLineColor = -1;
            if (isPreviewImageDrawer)
            {
                DrawingParameters.setForThumbmail();
            } else
            {
                DrawingParameters.setForAllOn();
            }
        }

        public int SplitScreenLineColor { get; set; }

        /// <summary>
        /// One full drawing pass. A null sheet is stored and the method returns at once, so nothing
        /// is drawn and rules keeps the value from the previous pass. Otherwise the split-screen
        /// line is issued first, then every page, then cursors and finally the scroll indicator.
        /// </summary>
        public void drawSheet(GraphicalMusicSheet graphicalMusicSheet) 
        {
            this.graphicalMusicSheet = graphicalMusicSheet;
            if (this.graphicalMusicSheet == null) return;

             rules = graphicalMusicSheet.ParentMusicSheet.Rules;

            drawSplitScreenLine();

            foreach (GraphicalMusicPage page in this.graphicalMusicSheet.MusicPages)
            {
                drawPage(page);
            }

            if (DrawingParameters.DrawCursors)
            { 
                // The Cursors collection is locked while it is enumerated, so any other code that
                // locks the same object cannot change it mid-loop.
                lock (graphicalMusicSheet.Cursors)
                {
                    foreach (GraphicalLine cursor in graphicalMusicSheet.Cursors)
                    {
                        // Builds a box around the cursor line for the visibility test. It starts
                        // at cursor.Start, reaches down to cursor.End and extends half the line
                        // width to each side. For example, a cursor from (10,5) to (10,15) with
                        // width 0.4 gives a box from X 9.8 to 10.2 and Y 5 to 15.
                        BoundingBox paddedBoundingBox = new BoundingBox(cursor, null, false);
                        paddedBoundingBox.AbsolutePosition = cursor.Start;
                        paddedBoundingBox.BorderBottom = cursor.End.Y - cursor.Start.Y;
                        paddedBoundingBox.BorderRight = cursor.Width / 2;
                        paddedBoundingBox.BorderLeft = -cursor.Width / 2;
                        // Only cursors whose padded box passes isVisible are drawn.
                        if (isVisible(paddedBoundingBox))
                        {
                            drawLineAsVerticalRectangle(cursor, 4);
                        }
                    }
                }
            }

            if (DrawingParameters.DrawScrollIndicator)
            {
                drawScrollIndicator();
            }
        }

        

        /// <summary>
        /// Computes the system's rectangle with margin in sheet coordinates and its counterpart in
        /// screen pixels, then passes both to drawMusicSystemComponents. The method is virtual, so
        /// subclasses can replace this step.
        /// </summary>
        protected virtual void drawMusicSystem(MusicSystem system) 
        {
            RectangleF_2D absBoundingRect = getSystemAbsBoundingRect(system);
        
            RectangleF_2D absBoundingRectWithMargin = getSytemBoundingBoxInPixels(absBoundingRect);

            drawMusicSystemComponents(system, absBoundingRectWithMargin, absBoundingRect);
        
        }

        /// <summary>
        /// Transforms a rectangle from sheet coordinates to screen pixels and rounds only its
        /// origin up to whole pixels; width and height stay fractional. For example, a transformed
        /// X of 12.3 becomes 13, and -0.5 becomes 0.
        /// </summary>
        protected RectangleF_2D getSytemBoundingBoxInPixels(
            RectangleF_2D absBoundingRectWithMargin)
        {
            RectangleF_2D boundingRectangleInPixels =
                applyScreenTransformation(absBoundingRectWithMargin);
            boundingRectangleInPixels.X = (int)Math.Ceiling(boundingRectangleInPixels.X);
            boundingRectangleInPixels.Y = (int)Math.Ceiling(boundingRectangleInPixels.Y);
            
            return boundingRectangleInPixels;
        }

        /// <summary>
        /// Adds a margin around the system. The rectangle starts one unit left of the left border
        /// and one unit above the top border, and it is 6 units wider and 2 units taller than the
        /// bounding rectangle. For example, a system at (10,20) with BorderLeft 0, BorderTop -1 and
        /// size 100×30 gives the rectangle (9, 18, 106, 32).
        /// </summary>
        protected virtual RectangleF_2D getSystemAbsBoundingRect(MusicSystem system)
        {
            RectangleF_2D boundingRect = system.PositionAndShape.BoundingRectangle;

            RectangleF_2D absoluteBoundingRect = new RectangleF_2D(
                system.PositionAndShape.AbsolutePosition.X + system.PositionAndShape.BorderLeft - 1,
                system.PositionAndShape.AbsolutePosition.Y + system.PositionAndShape.BorderTop - 1,
                boundingRect.Width + 6,
                boundingRect.Height + 2);

            return absoluteBoundingRect;
        }

        /// <summary>
        /// Issues the system's parts in this order: selection symbols, staff lines with their
        /// measures, system lines, labels, instrument braces, group brackets, measure numbers, then
        /// the per-staff highlights, activity symbols and error marks, and finally marked areas and
        /// comments.
        /// </summary>
        protected void drawMusicSystemComponents(MusicSystem musicSystem,
            RectangleF_2D systemBoundingBoxInPixels, RectangleF_2D absBoundingRectWithMargin)
        {

            SelectionStartSymbol selectionStartSymbol = graphicalMusicSheet.SelectionStartSymbol;
            SelectionEndSymbol selectionEndSymbol = graphicalMusicSheet.SelectionEndSymbol;

            if (DrawingParameters.DrawSelectionStartSymbol)
            {
                if (selectionStartSymbol != null && isVisible(selectionStartSymbol.PositionAndShape))
                {
                    drawSelectionStartSymbol(selectionStartSymbol);
                }
            }

            if (DrawingParameters.DrawSelectionEndSymbol)
            {
                if (selectionEndSymbol != null && isVisible(selectionEndSymbol.PositionAndShape))
                {
                    drawSelectionEndSymbol(selectionEndSymbol);
                }
            }

            foreach (StaffLine staffLine in musicSystem.StaffLines)
            {
                drawStaffLine(staffLine);
            }

            foreach (SystemLine systemLine in musicSystem.SystemLines)
            {
                drawSystemLineObject(systemLine);
            }

            // The system's own labels are drawn only for the first system of the first page, so
            // they appear once per sheet.
            if (musicSystem == musicSystem.Parent.MusicSystems[0] && musicSystem.Parent == musicSystem.Parent.Parent.MusicPages[0])
            {
                foreach (GraphicalSheetLabel label in musicSystem.Labels)
                {
                    drawLabel(label, 6);
                }
            }

            foreach (var instrumentBrace in musicSystem.InstrumentBrackets)
            {
                drawInstrumentBrace(instrumentBrace, musicSystem);
            }

            foreach (var groupBrace in musicSystem.GroupBrackets)
            {
                drawGroupBracket(groupBrace, musicSystem);
            }

            // Measure-number labels are left out in leadsheet mode.
            if (!LeadSheet)
            {
                foreach (GraphicalSheetLabel label in musicSystem.MeasureNumberLabels)
                {
                    drawLabel(label, 6);
                }
            }
        
            // A second pass over the staff lines, so these overlays are issued after all staff,
            // bracket and label drawing. Each helper checks its own DrawingParameters flag.
            foreach (StaffLine staffLine in musicSystem.StaffLines)
            {
                drawStaffLineHighlight(staffLine);

                drawStaffLineActivitySymbol(staffLine);

                drawErroneousMeasures(staffLine);
            }

            if (DrawingParameters.DrawMarkedAreas)
            {
                drawMarkedAreas(musicSystem);
            }

            if (DrawingParameters.DrawComments)
            {
                drawComment(musicSystem);
            }
        
        }

        /// <summary>
        /// Chooses a symbol and style for each staff from the core mode. In MIDI mode with the
        /// pitch monitor on, it uses the pitch-recording symbol, styled as listening when the staff
        /// is monitored. In MIDI mode otherwise, it uses the no-sound symbol, styled as playback
        /// when sound output exists and the staff is audible. In any other mode, it uses the
        /// pitch-recording symbol, styled as listening when the staff is following. Every case that
        /// is not matched keeps the Disabled style.
        /// </summary>
        protected void drawStaffLineActivitySymbol(StaffLine staffLine)
        {
            if (DrawingParameters.DrawActivitySymbols)
            {
                MusicSymbolDrawingStyle symbolStyle = MusicSymbolDrawingStyle.Disabled;
                MusicSymbol musicSymbol = MusicSymbol.NoSound;

                if (core.Mode == PsMode.Midi)
                {
                    if (core.PitchMonitorEnabled)
                    {
                        musicSymbol = MusicSymbol.PitchRecordingSymbol;

                        if (staffLine.ParentStaff.PitchMonitor)
                        {
                            symbolStyle = MusicSymbolDrawingStyle.ListeningSymbol;
                        }
                    }
                    else
                    {
                        musicSymbol = MusicSymbol.NoSound;

                        if (hasSoundOutput && staffLine.ParentStaff.Audible)
                        {
                            symbolStyle = MusicSymbolDrawingStyle.PlaybackSymbol;
                        }
                    }
                }
                else
                {
                    musicSymbol = MusicSymbol.PitchRecordingSymbol;

                    if (staffLine.ParentStaff.Following)
                        symbolStyle = MusicSymbolDrawingStyle.ListeningSymbol;
                }

                // The symbol is placed 2.5 units left of the system's X position, with a +2 offset
                // from the staff line's Y.
                float musicSymbolXPosition = staffLine.ParentMusicSystem.PositionAndShape.AbsolutePosition.X - 2.5f;
                float musicSymbolYPosition = staffLine.PositionAndShape.AbsolutePosition.Y + 2;
                float borderRight = staffLine.PositionAndShape.BorderRight;
                PointF_2D musicSymbolPosition = new PointF_2D(musicSymbolXPosition, musicSymbolYPosition);

                drawSymbol(musicSymbol, symbolStyle, musicSymbolPosition);
            }

        }

        /// <summary>
        /// Highlighting is set per instrument, so every staff line of a highlighted instrument gets
        /// a horizontal band. The band spans the staff's BorderRight width, at Y offset +2 from its
        /// origin.
        /// </summary>
        protected void drawStaffLineHighlight(StaffLine staffLine)
        {
            float glyphXPosition = staffLine.PositionAndShape.AbsolutePosition.X;
            float glyphYPosition = staffLine.PositionAndShape.AbsolutePosition.Y + 2;
            float borderRight = staffLine.PositionAndShape.BorderRight;


            Instrument instrument = staffLine.ParentStaff.ParentInstrument;

            if (instrument.Highlight && DrawingParameters.DrawHighlights)
            {
                drawLineAsHorizontalRectangle(new GraphicalLine(
                        new PointF_2D(glyphXPosition, glyphYPosition),
                        new PointF_2D(glyphXPosition + borderRight, glyphYPosition),
                        4,
                            4),
                    1);
            }
        }

        /// <summary>
        /// Error marks need both the DrawErrors flag and the sheet's DrawErroneousMeasures setting.
        /// Each flagged measure gets a band across its own width, at the same +2 Y offset used for
        /// highlights.
        /// </summary>
        private void drawErroneousMeasures(StaffLine staffLine)
        {
            if (DrawingParameters.DrawErrors)
            {
                foreach (GraphicalMeasure graphicalMeasure in staffLine.Measures)
                {
                    BoundingBox bbox1 = graphicalMeasure.PositionAndShape;

                    float glyphXPosition = bbox1.AbsolutePosition.X;
                    float glyphYPosition = bbox1.AbsolutePosition.Y + 2;

                    if (graphicalMeasure.hasError && graphicalMusicSheet.ParentMusicSheet.DrawErroneousMeasures)
                    {
                        drawLineAsHorizontalRectangle(new GraphicalLine(
                                new PointF_2D(glyphXPosition, glyphYPosition),
                                new PointF_2D(glyphXPosition + bbox1.BorderRight, glyphYPosition),
                                4,
                                5),
                            2);
                    }
                }
            }
        }

        /// <summary>
        /// The base implementation accepts every system.
        /// </summary>
        protected virtual bool activateSystemRendering(int systemId, RectangleF_2D absBoundingRect, RectangleF_2D systemBoundingBoxInPixels, bool createNewImage)
        {
            return true;
        }

        /// <summary>
        /// Empty here, so system lines are drawn only by subclasses that override this method.
        /// </summary>
        protected virtual void drawSystemLineObject(SystemLine systemLine)
        {
        }
    
        /// <summary>
        /// The five staff lines are issued before the measures, so measure content follows them in
        /// drawing order.
        /// </summary>
        protected virtual void drawStaffLine(StaffLine staffLine) 
        {
            drawStaffLines(staffLine);
            foreach (GraphicalMeasure measure in staffLine.Measures)
            {
                drawMeasure(measure);
            }
        }

        protected virtual void drawSlur(GraphicalSlur slur, PointF_2D abs) 
        {

        }

        /// <summary>
        /// Draws the octave symbol at the shift's position, then the extension line, then the
        /// closing vertical hook. It needs rules to have been set by drawSheet.
        /// </summary>
        protected void drawOctaveShift(StaffLine staffLine, GraphicalOctaveShift graphicalOctaveShift)
        {
            drawSymbol(graphicalOctaveShift.octaveSymbol, MusicSymbolDrawingStyle.Normal, graphicalOctaveShift.PositionAndShape.AbsolutePosition);

            // The extension and hook coordinates are passed together with the staff line's
            // absolute position as the offset.
            PointF_2D yOffsetOfStaff = staffLine.PositionAndShape.AbsolutePosition;
            // When the start is at or to the right of the end, no extension line is drawn.
            if (graphicalOctaveShift.dashesStart.X < graphicalOctaveShift.dashesEnd.X)
            {
                GraphicalLine line = new GraphicalLine(
                    graphicalOctaveShift.dashesStart,
                    graphicalOctaveShift.dashesEnd,
                    rules.OctaveShiftLineWidth,
                    0);

                drawLineAsHorizontalRectangle(line, yOffsetOfStaff);
            }

            // The hook is skipped for the first part of a shift that continues on another staff
            // line, so it appears only where the shift ends.
            if (!graphicalOctaveShift.endsOnDifferentStaffLine || graphicalOctaveShift.isSecondPart)
            {
                GraphicalLine endLine;
                PointF_2D lineEndPoint = graphicalOctaveShift.dashesEnd;
                float endingVerticalLineLength = rules.OctaveShiftVerticalLineLength;
                float lineWidth = rules.OctaveShiftLineWidth;
                // For an upward shift, the hook runs from the line end toward larger Y by
                // OctaveShiftVerticalLineLength. For any other shift, it runs from that distance
                // toward smaller Y up to the line end.
                if (graphicalOctaveShift.octaveSymbol == MusicSymbol.Octave15ShiftUp ||
                    graphicalOctaveShift.octaveSymbol == MusicSymbol.Octave8ShiftUp)
                {
                    endLine = new GraphicalLine(
                        lineEndPoint,
                        new PointF_2D(lineEndPoint.X, lineEndPoint.Y + endingVerticalLineLength),
                        lineWidth,
                        0);
                }
                else
                {
                    endLine = new GraphicalLine(
                        new PointF_2D(lineEndPoint.X, lineEndPoint.Y - endingVerticalLineLength),
                        lineEndPoint,
                        lineWidth,
                        0);
                }

                drawLineAsVerticalRectangle(endLine, yOffsetOfStaff);
            }
        }

        /// <summary>
        /// Exactly five lines are indexed, so a non-null StaffLines must hold at least five
        /// entries; when it is null, no lines are drawn.
        /// </summary>
        protected void drawStaffLines(StaffLine staffLine)
        { 
            if(staffLine.StaffLines != null) 
            {
                PointF_2D yOffsetOfStaff = staffLine.PositionAndShape.AbsolutePosition;
                for (int i = 0; i < 5; i++)
                {
                    drawLineAsHorizontalRectangle(staffLine.StaffLines[i], yOffsetOfStaff);
                }
            }
        }

        /// <summary>
        /// The left and right verticals are optional, while Top is always drawn; all three are
        /// offset by absolutePosition, and the label comes last.
        /// </summary>
        protected void drawEnding(GraphicalRepetitionEnding ending, PointF_2D absolutePosition)
        { 
            if(ending.Left != null)
            {
                drawLineAsVerticalRectangle(ending.Left, absolutePosition);
            }

            drawLineAsHorizontalRectangle(ending.Top, absolutePosition);

            if (ending.Right != null)
            {
                drawLineAsVerticalRectangle(ending.Right, absolutePosition);
            }

            drawLabel(ending.Label, 6);
        }

        /// <summary>
        /// Each symbol of the dynamic is drawn at its own absolute position in the normal style.
        /// </summary>
        protected void drawInstantaniousDynamic(GraphicalInstantaniousDynamicExpression expression)
        {
            foreach (DynamicExpressionSymbol symbol in expression.ExpressionSymbols)
            {
                PointF_2D position = symbol.PositionAndShape.AbsolutePosition;
                MusicSymbol musicSymbol = symbol.GetSymbol;
                drawSymbol(musicSymbol, MusicSymbolDrawingStyle.Normal, position);
            }
        }

        /// <summary>
        /// Reads and writes go straight to the current sheet, so using this before drawSheet has
        /// stored a sheet throws a NullReferenceException.
        /// </summary>
        protected bool LeadSheet
        {
            get { return graphicalMusicSheet.LeadSheet; }
            set { graphicalMusicSheet.LeadSheet = value; }
        }

        /// <summary>
        /// A page outside the visible area is skipped entirely, and inside a visible page each
        /// system is tested again. Page labels are drawn only on the first page, after its systems.
        /// </summary>
        private void drawPage(GraphicalMusicPage page)
        {
            if (!isVisible(page.PositionAndShape)) return;

            foreach (MusicSystem system in page.MusicSystems)
            {
                if(isVisible(system.PositionAndShape))
                {
                    drawMusicSystem(system);
                }
            }

            if (page == page.Parent.MusicPages[0])
            {
                foreach (GraphicalSheetLabel label in page.Labels)
                {
                    drawLabel(label, 6);
                }
            }
        }

        private void drawWaveForm()
        {
        } 

        /// <summary>
        /// Null areas and null parts are skipped. For each area the system rectangle comes before
        /// the settings label, and the label rectangle comes before the label.
        /// </summary>
        private void drawMarkedAreas(MusicSystem system)
        {
            foreach (var area in system.GraphicalMarkedAreas)
            {
                if (area == null) continue;
                if (area.SystemRectangle != null)
                {
                    drawRectangle(area.SystemRectangle, 0);
                }
                if (area.Settings != null)
                {
                    drawLabel(area.Settings, 7);
                }
                if (area.LabelRectangle != null)
                {
                    drawRectangle(area.LabelRectangle, 0);
                }
                if (area.Label != null)
                {
                    drawLabel(area.Label, 7);
                }
            }
        }

        /// <summary>
        /// Null comments and null parts are skipped. The settings label is drawn before the comment
        /// label, and both use 7 like the marked-area labels.
        /// </summary>
        private void drawComment(MusicSystem system)
        {
            foreach (var comment in system.GraphicalComments)
            {
                if (comment == null) continue;
                if (comment.settings != null)
                {
                    drawLabel(comment.settings, 7);
                }
                if (comment.label != null)
                {
                    drawLabel(comment.label, 7);
                }
            }
        }
    }
}

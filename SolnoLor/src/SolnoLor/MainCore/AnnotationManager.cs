/*
 * Drives the interactive creation and editing of comments and marked areas on the displayed sheet.
 * addComment and addMarkedArea reset the input state and ask the host interface, through
 * QueryRequested, for a position or a start. createComment and createMarkedArea then take the
 * picked timestamps, and once an object is complete they pass it back through QueryRequested so it
 * can be labelled. QueryResult adds the pending object to the current sheet's lists, or removes
 * it, through AddOrRemoveListObject, which also redraws the sheet and clears the active tool. The
 * markedArea and comment fields carry the object in progress between these calls, so QueryResult
 * acts on whichever object was stored last.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.Graphical.Rendering;

namespace SolnoLor.MainCore
{
    public class AnnotationManager
    {
        protected ISolnoLorSheetMusicDisplayInterface solnoLorInterface;
        /// <summary>
        /// The marked area in progress. createMarkedArea, editMarkedAreaLabel and the update
        /// methods set it, and QueryResult reads it.
        /// </summary>
        protected MarkedArea markedArea;
        /// <summary>
        /// The comment in progress. createComment, editCommentLabel and the update methods set it,
        /// and QueryResult reads it.
        /// </summary>
        protected Comment comment;
        /// <summary>
        /// Starts in Start, so the first timestamp picked becomes the area's start.
        /// </summary>
        protected MarkedAreaInputState markedAreaInputState = MarkedAreaInputState.Start;
        /// <summary>
        /// True once the pending comment has a position. createComment and editCommentLabel set it,
        /// and addComment clears it.
        /// </summary>
        protected bool commentPositionSet = false;

        public AnnotationManager(ISolnoLorSheetMusicDisplayInterface solnoLorInterface)
        {
            this.solnoLorInterface = solnoLorInterface;
        }

        public MarkedAreaInputState MarkedAreaInputState { get => markedAreaInputState; set => markedAreaInputState = value; }

        public bool CommentPositionSet { get => commentPositionSet; set => commentPositionSet = value; }

        public void addComment()
        {
            // The flag is cleared before asking for a position, so the state shows that the new
            // comment has none yet.
            commentPositionSet = false;
            solnoLorInterface.QueryRequested(QueryType.Comment, "Position");
        }

        public void addMarkedArea()
        {
            // Resetting to Start makes the next pick begin a new area. Without it, a pick would be
            // taken as an end, or ignored after a completed area.
            markedAreaInputState = MarkedAreaInputState.Start;
            solnoLorInterface.QueryRequested(QueryType.MarkedArea, "Start");
        }

        public void editMarkedAreaLabel(MarkedArea markedArea)
        {
            this.markedArea = markedArea;
            // With no handler attached, only the field is replaced and the input state stays as it
            // was.
            if (solnoLorInterface.QueryRequested != null)
            {
                // Label is outside the Start/End cases in createMarkedArea, so timestamp picks are
                // ignored while a label is being edited.
                markedAreaInputState = MarkedAreaInputState.Label;
                solnoLorInterface.QueryRequested(QueryType.MarkedArea, this.markedArea);
            }
        }

        public void editCommentLabel(Comment comment)
        {
            this.comment = comment;
            if (solnoLorInterface.QueryRequested != null)
            {
                // An existing comment already has a position, so the flag is set without asking
                // for one.
                commentPositionSet = true;
                solnoLorInterface.QueryRequested(QueryType.Comment, this.comment);
            }
        }

        public void createComment(Fraction timestamp, int staffLineIndex)
        {
            // The label starts empty, and QueryResult adds a comment only once its label is
            // non-empty.
            comment = new Comment(timestamp, staffLineIndex, "", new TextStyle("TimesNewRoman", PSColor.Black, FontStyles.Regular));
            // If the comment ends up with no position, it stays in the field but the flag stays
            // false and no query is sent.
            if (comment.Position != null)
            {
                commentPositionSet = true;
                if (solnoLorInterface.QueryRequested != null)
                {
                    solnoLorInterface.QueryRequested(QueryType.Comment, comment);
                }
            }
        }

        /// <summary>
        /// A two-step pick. Start records the start and asks for the end. End accepts only a
        /// timestamp later than the start, then asks for the label.
        /// </summary>
        public void createMarkedArea(Fraction timestamp)
        {
            switch (markedAreaInputState)
            {
                case MarkedAreaInputState.Start:
                    // Each Start pick discards any area still in progress and builds a fresh one
                    // with an empty label.
                    markedArea = new MarkedArea(null, null, "", 9);
                    markedArea.Start = timestamp;
                    if (markedArea.Start != null)
                    {
                        // Moving on by +1 relies on End coming right after Start in the enum.
                        markedAreaInputState = markedAreaInputState + 1;
                        if (solnoLorInterface.QueryRequested != null)
                        {
                            solnoLorInterface.QueryRequested(QueryType.MarkedArea, "End");
                        }
                    }
                    break;
                case MarkedAreaInputState.End:
                    markedArea.End = timestamp;
                    // An end equal to or before the start is stored but not accepted. The state
                    // stays End, so the next pick replaces it.
                    if (markedArea.End != null && (markedArea.Start < markedArea.End))
                    {
                        // This moves past End, so further picks match neither case and are ignored
                        // until addMarkedArea resets the state. For example, with start 1/4, a
                        // pick of 1/8 is rejected, and a following pick of 1/2 reaches this line.
                        markedAreaInputState = markedAreaInputState + 1;
                        if (solnoLorInterface.QueryRequested != null)
                        {
                            solnoLorInterface.QueryRequested(QueryType.MarkedArea, markedArea);
                        }
                    }
                    break;
            }
        }

        public void updateMarkedArea(IMarkedArea markedArea, string label, RenderStyle style)
        {
            // Expects a MarkedArea instance. The argument also becomes the pending area that
            // QueryResult will act on.
            this.markedArea = (MarkedArea)markedArea;
            // A null label keeps the existing label, but the style is always overwritten and
            // stored as its int value.
            if (label != null)
            {
                this.markedArea.Label = label;
            }
            this.markedArea.RenderStyle = (int)style;
        }

        public void updateText(object dataObject, string label)
        {
            // The two checks are independent, so an object implementing both interfaces gets both
            // labels set, and an object of neither type is ignored.
            if (dataObject is IMarkedArea)
            {
                markedArea = (MarkedArea)dataObject;
                markedArea.Label = label;
            }
            if (dataObject is IComment)
            {
                comment = (Comment)dataObject;
                comment.Label = label;
            }
        }

        public void updateColor(object dataObject, RenderStyle style)
        {
            if (dataObject is IMarkedArea)
            {
                markedArea = (MarkedArea)dataObject;
                markedArea.RenderStyle = (int)style;
            }
            if (dataObject is IComment)
            {
                comment = (Comment)dataObject;
                // A comment's colour is looked up from the style through ColorMapper, while a
                // marked area stores the style value itself.
                comment.TextStyle.Color = ColorMapper.ColorsDict[style];
            }
        }

        public void QueryResult(QueryType type, object result, object data)
        {
            switch (type)
            {
                case QueryType.MarkedArea:
                    // The result is cast to bool and used as the remove flag: true removes the
                    // object and false adds it.
                    AddOrRemoveListObject(markedArea, (bool)result);
                    break;
                case QueryType.Comment:
                    // A comment whose label is null or empty is neither added nor removed.
                    if (!string.IsNullOrEmpty(comment.Label))
                    {
                        AddOrRemoveListObject(comment, (bool)result);
                    }
                    break;
            }
        }

        public void AddOrRemoveListObject(object data, bool remove)
        {
            // With no sheet loaded, the method returns before any list change, redraw or tool
            // reset.
            if (solnoLorInterface.CurrentMusicSheet == null)
            {
                return;
            }
            if (data is IMarkedArea)
            {
                IMarkedArea markedArea = (IMarkedArea)data;
                var markedAreaList = solnoLorInterface.CurrentMusicSheet.LibrarySheet.MarkedAreaList;
                if (remove)
                {
                    // The Contains checks keep each list free of duplicates and make removing an
                    // absent item do nothing.
                    if (markedAreaList.Contains(markedArea))
                    {
                        markedAreaList.Remove(markedArea);
                    }
                }
                else
                {
                    if (!markedAreaList.Contains(markedArea))
                    {
                        markedAreaList.Add(markedArea);
                    }
                }
            }
            else
            {
                if (data is IComment)
                {
                    IComment comment = (IComment)data;
                    var commentList = solnoLorInterface.CurrentMusicSheet.LibrarySheet.CommentList;
                    if (remove)
                    {
                        if (commentList.Contains(comment))
                        {
                            commentList.Remove(comment);
                        }
                    }
                    else
                    {
                        if (!commentList.Contains(comment))
                        {
                            commentList.Add(comment);
                        }
                    }
                }
            }
            // This runs after either branch, even when data matches neither interface.
            solnoLorInterface.recalculateGraphicalMusicSheet();
            solnoLorInterface.requestTool(PsTool.None);
        }
    }
}

/*
 * Declares callback signatures for finishing, loop values, sheet changes, file opening,
 * parameters, cursor and timestamp changes, reinitialising, string selection and display touches.
 * It also defines the kinds of touch input passed to display interaction handlers.
 */
#region Using Directives

using System.Xml.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;

#endregion

namespace SolnoLor.Common.Delegates
{
    public enum InteractionType { SingleTouch, DoubleTouch, TouchUp, TouchDown, Move }

    /// <summary>
    /// o defaults to null, so handlers may be invoked without an argument.
    /// </summary>
    public delegate void FinishedDelegate(object o = null);

    public delegate void LoopValueChangedDelegate(float orig, float percent, int pause);

    public delegate void MusicSheetChangedDelegate(IMusicSheet musicSheet);

    public delegate void OpenFileDelegate(XDocument doc, string filename);

    public delegate void ParameterChangedDelegate();

    public delegate void PsCursorPositionChanged(Fraction timestamp, PsCursorPosChangedData data);

    public delegate void ReinitializeDelegate();

    public delegate void StringChooserSelectionChanged(string selectedItem);

    public delegate void TimeStampChangedDelegate(Fraction newTimestamp);

    /// <summary>
    /// Receives the touch point both relative to the display and in sheet units, together with the
    /// kind of interaction.
    /// </summary>
    public delegate void UserDisplayInteractionDelegate(PointF_2D relativePosition, PointF_2D positionInSheetUnits, InteractionType type);
}

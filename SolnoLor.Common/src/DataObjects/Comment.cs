/*
 * Stores one comment's position, staff line index, label text and text style, set by the
 * constructor and each replaceable afterwards through its matching property.
 */
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.DataObjects
{
    /// <summary>
    /// A text label placed at a score position on a given staff line; it only holds values, with no
    /// checks.
    /// </summary>
    public class Comment:IComment
    {

        private Fraction timeStampPosition;
        private int staffLineIndex;
        private string label;
        private TextStyle textStyle;

        public Comment(Fraction timeStamp, int staffLineIndex, string label, TextStyle textStyle)
        {
            // The timeStamp argument becomes the value read back through Position.
            this.timeStampPosition = timeStamp;
            this.staffLineIndex = staffLineIndex;
            this.label = label;
            this.textStyle = textStyle;
        }
	

        public Fraction Position{
            get {return this.timeStampPosition;}
            set {this.timeStampPosition = value;}
        }

        /// <summary>
        /// Any int is stored as given, including negatives; this setter does not compare it with
        /// any staff count.
        /// </summary>
        public int StaffLineIndex{
            get {return this.staffLineIndex;}
            set {this.staffLineIndex= value;}
        }
        
        /// <summary>
        /// A null label is stored and returned unchanged.
        /// </summary>
        public string Label{
            get {return this.label;}
            set {this.label = value;}
        }
        
        public TextStyle TextStyle{
            get {return this.textStyle;}
            set {this.textStyle = value;}
        }
        
    }
}

/*
 * Models each graphical element as a box positioned relative to its parent, with two extents
 * measured from its own origin: the inner borders and the wider margin borders. Boxes form a tree
 * through Parent, which keeps the parent's child list in step. calculateBoundingBox and
 * calculateTopBottomBorders grow extents bottom-up from the children, and
 * calculateAbsolutePositionsRecursive pushes absolute positions top-down. The
 * computeNonOverlapping methods then shift a box along one direction until no symbol box in a
 * placement tree overlaps it, and the hit-test methods walk the tree to find clicked objects or
 * objects in a region. Absolute positions must be current before any collision, placement or hit
 * test, because all of them compare absolute position plus border offset.
 */
namespace SolnoLor.RenderingCommon {
	using System;
	using System.Collections.Generic;
	using Common.DataObjects;
	using System.Linq;

	public class BoundingBox {
		/// <summary>
		/// Becomes true the first time RelativePosition is assigned; nothing in this class clears
		/// it again.
		/// </summary>
		protected bool relativePositionHasBeenSet;
		/// <summary>
		/// calculateBoundingBox sets both flags after merging child extents;
		/// calculateTopBottomBorders reads the y flag to decide whether this box's own top and
		/// bottom seed its result.
		/// </summary>
		protected bool xBordersHaveBeenSet;
		protected bool yBordersHaveBeenSet;
		protected SizeF_2D marginSize;
		protected PointF_2D upperLeftCorner;
		protected PointF_2D upperLeftMarginCorner;
		/// <summary>
		/// Border values are offsets from the box's own position, not absolute coordinates: a box
		/// at absolute X 10 with borderLeft -1 and borderRight 2 spans 9 to 12.
		/// </summary>
		protected float borderLeft;
		protected float borderRight;
		protected float borderTop;
		protected float borderBottom;
		/// <summary>
		/// Margin borders form a second extent, used by the margin variants of collision,
		/// containment and placement.
		/// </summary>
		protected float borderMarginLeft;
		protected float borderMarginRight;
		protected float borderMarginTop;
		protected float borderMarginBottom;
		/// <summary>
		/// Both rectangles stay in the box's local frame; the property setters rebuild them, but
		/// direct field writes must be followed by calculateRectangle or calculateMarginRectangle.
		/// </summary>
		protected RectangleF_2D boundingRectangle;
		protected RectangleF_2D boundingMarginRectangle;
		protected BoundingBox parent;
		/// <summary>
		/// Sum of relative positions up the tree, refreshed by setAbsolutePositionFromParent or
		/// calculateAbsolutePositionsRecursive; the placement helpers also shift it in step with
		/// relativePosition.
		/// </summary>
		protected PointF_2D absolutePosition = new PointF_2D();
		protected PointF_2D relativePosition = new PointF_2D();
		protected SizeF_2D size = new SizeF_2D();
		protected List<BoundingBox> childElements = new List<BoundingBox>();
		protected object dataObject;
		/// <summary>
		/// When true, this box's own borders join the extent computation and it becomes an obstacle
		/// in the placement walks; other boxes just forward those walks to their children.
		/// </summary>
		protected bool isSymbol = false;

		/// <summary>
		/// Passing a parent goes through the Parent setter, so the box is appended to that parent's
		/// child list; yBordersHaveBeenSet lets a caller keep preset top and bottom borders in
		/// calculateTopBottomBorders.
		/// </summary>
		public BoundingBox(object dataObject = null, BoundingBox parent = null, bool yBordersHaveBeenSet = false) {
			this.dataObject = dataObject;
			this.xBordersHaveBeenSet = false;
			this.yBordersHaveBeenSet = yBordersHaveBeenSet;
			if (parent != null)
				this.Parent = parent;
		}

		#region properties

		public bool RelativePositionHasBeenSet {
			get {
				return relativePositionHasBeenSet;
			}
		}

		public bool XBordersHaveBeenSet {
			get { return xBordersHaveBeenSet; }
			set { xBordersHaveBeenSet = value; }
		}

		public bool YBordersHaveBeenSet {
			get { return yBordersHaveBeenSet; }
			set { yBordersHaveBeenSet = value; }
		}

		public PointF_2D AbsolutePosition {
			get { return absolutePosition; }
			set {
				absolutePosition = value;
			}
		}

		public PointF_2D RelativePosition {
			get { return relativePosition; }
			set {
				relativePosition = value;
				relativePositionHasBeenSet = true;
			}
		}

		/// <summary>
		/// calculateRectangle overwrites this whenever a border changes, so a value set here lasts
		/// only until the next border update.
		/// </summary>
		public SizeF_2D Size {
			get { return size; }
			set {
				size = value;
			}
		}

		public SizeF_2D MarginSize {
			get { return marginSize; }
		}

		public PointF_2D UpperLeftCorner {
			get { return upperLeftCorner; }
		}

		public PointF_2D UpperLeftMarginCorner {
			get { return upperLeftMarginCorner; }
		}

		/// <summary>
		/// Each border setter rebuilds size and rectangle at once, so setting all four sides
		/// triggers four rebuilds; the final state depends only on the last values.
		/// </summary>
		public float BorderLeft {
			get { return borderLeft; }
			set {
				borderLeft = value;
				calculateRectangle();
			}
		}

		public float BorderRight {
			get { return borderRight; }
			set {
				borderRight = value;
				calculateRectangle();
			}
		}

		public float BorderTop {
			get { return borderTop; }
			set {
				borderTop = value;
				calculateRectangle();
			}
		}

		public float BorderBottom {
			get { return borderBottom; }
			set {
				borderBottom = value;
				calculateRectangle();
			}
		}

		/// <summary>
		/// Margin setters rebuild only the margin size and rectangle; the inner rectangle is
		/// untouched.
		/// </summary>
		public float BorderMarginLeft {
			get { return borderMarginLeft; }
			set {
				borderMarginLeft = value;
				calculateMarginRectangle();
			}
		}

		public float BorderMarginRight {
			get { return borderMarginRight; }
			set {
				borderMarginRight = value;
				calculateMarginRectangle();
			}
		}

		public float BorderMarginTop {
			get { return borderMarginTop; }
			set {
				borderMarginTop = value;
				calculateMarginRectangle();
			}
		}

		public float BorderMarginBottom {
			get { return borderMarginBottom; }
			set {
				borderMarginBottom = value;
				calculateMarginRectangle();
			}
		}

		public RectangleF_2D BoundingRectangle {
			get { return boundingRectangle; }
		}

		public RectangleF_2D BoundingMarginRectangle {
			get { return boundingMarginRectangle; }
		}

		/// <summary>
		/// Replacing the list does not change the Parent field of the old or new children.
		/// </summary>
		public List<BoundingBox> ChildElements {
			get { return childElements; }
			set { childElements = value; }
		}

		/// <summary>
		/// Detaches from the old parent's list, then attaches to the new one; null just detaches.
		/// Reassigning the same parent removes and re-adds the box, moving it to the end of the
		/// child list.
		/// </summary>
		public BoundingBox Parent {
			get { return parent; }
			set {
				if (parent != null) {
					if (parent.ChildElements.Contains(this))
						parent.ChildElements.Remove(this);
				}

				parent = value;
				if (parent != null) {
					if (!parent.ChildElements.Contains(this))
						parent.ChildElements.Add(this);
					else {
						// Reached when the new parent's list already holds this box, for example
						// after it was added through ChildElements instead of this setter.
						System.Console.WriteLine("BoundingBox of " + dataObject.ToString() + " already in children list of " + parent.dataObject.ToString() + "'s BoundingBox");
					}
				}
			}
		}

		public object DataObject {
			get { return dataObject; }
		}

		#endregion properties

		#region methods

		/// <summary>
		/// Handles one level only: children are not updated, and the parent's AbsolutePosition must
		/// already be current. A root box takes its relative position as absolute.
		/// </summary>
		public void setAbsolutePositionFromParent() {
			if (parent != null) {
				absolutePosition.X = parent.AbsolutePosition.X + relativePosition.X;
				absolutePosition.Y = parent.AbsolutePosition.Y + relativePosition.Y;
			}
			else {
				absolutePosition = relativePosition;
			}
		}

		/// <summary>
		/// Treats this box as the origin (0,0) whatever its relative position, so descendants end
		/// up with positions relative to this box.
		/// </summary>
		public void calculateAbsolutePositionsRecursiveWithoutTopelement() {
			absolutePosition.X = 0;
			absolutePosition.Y = 0;

			for (int i = 0, length = ChildElements.Count; i < length; i++) {
				BoundingBox boundingBox = ChildElements[i];
				boundingBox.calculateAbsolutePositionsRecursive(absolutePosition.X, absolutePosition.Y);
			}
		}

		/// <summary>
		/// x and y are the parent's absolute position. Parent at (10,5) and child at relative (2,1)
		/// gives (12,6); a grandchild at relative (1,1) then gets (13,7). Each box is set before
		/// its children, which is what they need.
		/// </summary>
		public void calculateAbsolutePositionsRecursive(float x, float y) {
			absolutePosition.X = relativePosition.X + x;
			absolutePosition.Y = relativePosition.Y + y;

			for (int i = 0, length = ChildElements.Count; i < length; i++) {
				BoundingBox boundingBox = ChildElements[i];
				boundingBox.calculateAbsolutePositionsRecursive(absolutePosition.X, absolutePosition.Y);
			}
		}

		/// <summary>
		/// calculates the bounding rectangle of all child BoundingBoxes. Side of symbol is only applied if element is a symbol
		/// </summary>
		public void calculateBoundingBox() {
			// Leaf boxes keep the borders assigned to them elsewhere, and their flags are not set
			// here.
			if (childElements.Count == 0)
				return;

			// Children are computed first so their extents are final before they are merged here.
			for (int i = 0, length = ChildElements.Count; i < length; i++) {
				BoundingBox boundingBox = ChildElements[i];
				boundingBox.calculateBoundingBox();
			}

			// Seeding with MaxValue and MinValue makes the first child win every Min and Max, so a
			// non-symbol box's previous borders are discarded.
			float minimumXCoordinateOfAllChildren = float.MaxValue;
			float maximumXCoordinateOfAllChildren = float.MinValue;
			float minimumYCoordinateOfAllChildren = float.MaxValue;
			float maximumYCoordinateOfAllChildren = float.MinValue;

			float minimumXMarginCoordinateOfAllChildren = float.MaxValue;
			float maximumXMarginCoordinateOfAllChildren = float.MinValue;
			float minimumYMarginCoordinateOfAllChildren = float.MaxValue;
			float maximumYMarginCoordinateOfAllChildren = float.MinValue;


			// A symbol's own extent is united with its children's instead of being replaced.
			if (isSymbol) {
				minimumXCoordinateOfAllChildren = borderLeft;
				maximumXCoordinateOfAllChildren = borderRight;
				minimumYCoordinateOfAllChildren = borderTop;
				maximumYCoordinateOfAllChildren = borderBottom;

				minimumXMarginCoordinateOfAllChildren = borderMarginLeft;
				maximumXMarginCoordinateOfAllChildren = borderMarginRight;
				minimumYMarginCoordinateOfAllChildren = borderMarginTop;
				maximumYMarginCoordinateOfAllChildren = borderMarginBottom;
			}

			// Each child's extent is moved into this box's frame by the child's relative position:
			// a child at relative X 5 with borders -1 and 3 covers 4 to 8.
			for (int i = 0, length = ChildElements.Count; i < length; i++) {
				BoundingBox psi = ChildElements[i];
				minimumXCoordinateOfAllChildren = Math.Min(minimumXCoordinateOfAllChildren, psi.relativePosition.X + psi.borderLeft);
				maximumXCoordinateOfAllChildren = Math.Max(maximumXCoordinateOfAllChildren, psi.relativePosition.X + psi.borderRight);
				minimumYCoordinateOfAllChildren = Math.Min(minimumYCoordinateOfAllChildren, psi.relativePosition.Y + psi.borderTop);
				maximumYCoordinateOfAllChildren = Math.Max(maximumYCoordinateOfAllChildren, psi.relativePosition.Y + psi.borderBottom);

				minimumXMarginCoordinateOfAllChildren = Math.Min(minimumXMarginCoordinateOfAllChildren, psi.relativePosition.X + psi.borderMarginLeft);
				maximumXMarginCoordinateOfAllChildren = Math.Max(maximumXMarginCoordinateOfAllChildren, psi.relativePosition.X + psi.borderMarginRight);
				minimumYMarginCoordinateOfAllChildren = Math.Min(minimumYMarginCoordinateOfAllChildren, psi.relativePosition.Y + psi.borderMarginTop);
				maximumYMarginCoordinateOfAllChildren = Math.Max(maximumYMarginCoordinateOfAllChildren, psi.relativePosition.Y + psi.borderMarginBottom);
			}

			// Fields are written directly, bypassing the setters, so both rectangles are rebuilt
			// explicitly afterwards.
			borderLeft = minimumXCoordinateOfAllChildren;
			borderRight = maximumXCoordinateOfAllChildren;
			borderTop = minimumYCoordinateOfAllChildren;
			borderBottom = maximumYCoordinateOfAllChildren;

			borderMarginLeft = minimumXMarginCoordinateOfAllChildren;
			borderMarginRight = maximumXMarginCoordinateOfAllChildren;
			borderMarginTop = minimumYMarginCoordinateOfAllChildren;
			borderMarginBottom = maximumYMarginCoordinateOfAllChildren;

			calculateRectangle();

			calculateMarginRectangle();

			xBordersHaveBeenSet = true;
			yBordersHaveBeenSet = true;
		}

		/// <summary>
		/// calculates the top and bottom borders of all child BoundingBoxes. Own borders are only applied if the y borders have been set
		/// </summary>
		public void calculateTopBottomBorders() {
			// Vertical counterpart of calculateBoundingBox: left and right borders stay as they
			// are, and own top and bottom seed the result when yBordersHaveBeenSet is true,
			// regardless of isSymbol.
			if (childElements.Count == 0)
				return;

			for (int i = 0, length = ChildElements.Count; i < length; i++) {
				BoundingBox boundingBox = ChildElements[i];
				boundingBox.calculateTopBottomBorders();
			}

			float minimumYCoordinateOfAllChildren = float.MaxValue;
			float maximumYCoordinateOfAllChildren = float.MinValue;
			float minimumYMarginCoordinateOfAllChildren = float.MaxValue;
			float maximumYMarginCoordinateOfAllChildren = float.MinValue;

			if (yBordersHaveBeenSet) {
				minimumYCoordinateOfAllChildren = borderTop;
				maximumYCoordinateOfAllChildren = borderBottom;

				minimumYMarginCoordinateOfAllChildren = borderMarginTop;
				maximumYMarginCoordinateOfAllChildren = borderMarginBottom;
			}

			for (int i = 0, length = ChildElements.Count; i < length; i++) {
				BoundingBox psi = ChildElements[i];
				minimumYCoordinateOfAllChildren = Math.Min(minimumYCoordinateOfAllChildren, psi.relativePosition.Y + psi.borderTop);
				maximumYCoordinateOfAllChildren = Math.Max(maximumYCoordinateOfAllChildren, psi.relativePosition.Y + psi.borderBottom);

				minimumYMarginCoordinateOfAllChildren = Math.Min(minimumYMarginCoordinateOfAllChildren, psi.relativePosition.Y + psi.borderMarginTop);
				maximumYMarginCoordinateOfAllChildren = Math.Max(maximumYMarginCoordinateOfAllChildren, psi.relativePosition.Y + psi.borderMarginBottom);
			}

			borderTop = minimumYCoordinateOfAllChildren;
			borderBottom = maximumYCoordinateOfAllChildren;

			borderMarginTop = minimumYMarginCoordinateOfAllChildren;
			borderMarginBottom = maximumYMarginCoordinateOfAllChildren;

			calculateRectangle();

			calculateMarginRectangle();
		}

		/// <summary>
		/// Starts the placement at the parent's origin.
		/// </summary>
		public void computeNonOverlappingPositionWithMargin(BoundingBox placementPsi, ColDirEnum direction) {
			computeNonOverlappingPositionWithMargin(placementPsi, direction, new PointF_2D());
		}

		/// <summary>
		/// Puts this box at the start point, then repeatedly lets the placement tree push it off
		/// any symbol whose margin it overlaps. A push can create a new overlap with another
		/// symbol, so passes repeat until one moves the box by no more than 0.001 units along the
		/// axis.
		/// </summary>
		public void computeNonOverlappingPositionWithMargin(BoundingBox placementPsi, ColDirEnum direction, PointF_2D position) {
			// Copies the coordinates so later pushes do not alter the caller's point object.
			this.RelativePosition = new PointF_2D(position.X, position.Y);
			this.setAbsolutePositionFromParent();

			float previousPositionCoordinate = 0;
			//if the position changes through CalculateMarginPositionAlongDirection than recalculate positions recursivly
			bool positionChanges = false;
			// Each pass walks the whole placement tree; later symbols in the same pass already see
			// the position shifted by earlier ones.
			do {
				switch (direction) {
					case ColDirEnum.Left:
					case ColDirEnum.Right:
						previousPositionCoordinate = relativePosition.X;
						placementPsi.calculateMarginPositionAlongDirection(this, direction);
						positionChanges = (Math.Abs(previousPositionCoordinate - relativePosition.X) > 0.001);
						break;
					case ColDirEnum.Up:
					case ColDirEnum.Down:
						previousPositionCoordinate = relativePosition.Y;
						placementPsi.calculateMarginPositionAlongDirection(this, direction);
						positionChanges = (Math.Abs(previousPositionCoordinate - relativePosition.Y) > 0.001);
						break;
					default:
						throw new ArgumentOutOfRangeException("direction");
				}
			} while (positionChanges);
		}

		/// <summary>
		/// Computes the overlap length on each axis as the smaller right edge minus the larger left
		/// edge. Touching boxes give zero and do not collide: 0..4 against 4..6 gives
		/// min(4,6)-max(0,4)=0.
		/// </summary>
		public bool collisionDetection(BoundingBox psi) {
			float lengthX = Math.Min(this.AbsolutePosition.X + this.borderRight, psi.absolutePosition.X + psi.borderRight) - Math.Max(this.AbsolutePosition.X + this.borderLeft, psi.absolutePosition.X + psi.borderLeft);
			float lengthY = Math.Min(this.AbsolutePosition.Y + this.borderBottom, psi.absolutePosition.Y + psi.borderBottom) - Math.Max(this.AbsolutePosition.Y + this.borderTop, psi.absolutePosition.Y + psi.borderTop);

			if (lengthX > 0 && lengthY > 0) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Berechnet, ob das übergebene Objekt innerhalb vom aktuellen Objekt liegt
		/// </summary>
		/// <param name="psi">BoundingBox die mit dem aktuellen Objekt verglichen wird</param>
		/// <returns>true, wenn Psi innerhalb vom aktuellen Objekt liegt, sonst false</returns>
		public bool liesInsideBorders(BoundingBox psi) {
			// Bounds are inclusive, so a box sharing an edge with this one counts as inside; the
			// vertical test runs only after both horizontal sides pass.
			bool leftBorderInside = (this.AbsolutePosition.X + this.borderLeft <= psi.absolutePosition.X + psi.borderLeft && psi.absolutePosition.X + psi.borderLeft <= this.AbsolutePosition.X + this.borderRight);
			bool rightBorderInside = (this.AbsolutePosition.X + this.borderLeft <= psi.absolutePosition.X + psi.borderRight && psi.absolutePosition.X + psi.borderRight <= this.AbsolutePosition.X + this.borderRight);
			if (leftBorderInside && rightBorderInside) {
				bool topBorderInside = (this.AbsolutePosition.Y + this.borderTop <= psi.absolutePosition.Y + psi.borderTop && psi.absolutePosition.Y + psi.borderTop <= this.AbsolutePosition.Y + this.borderBottom);
				bool bottomBorderInside = (this.AbsolutePosition.Y + this.borderTop <= psi.absolutePosition.Y + psi.borderBottom && psi.absolutePosition.Y + psi.borderBottom <= this.AbsolutePosition.Y + this.borderBottom);
				if (topBorderInside && bottomBorderInside) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Berechnet, ob das übergebene Objekt innerhalb vom aktuellen Objekt liegt
		/// </summary>
		/// <param name="psi">BoundingBox die mit dem aktuellen Objekt verglichen wird</param>
		/// <returns>true, wenn Psi innerhalb vom aktuellen Objekt liegt, sonst false</returns>
		public bool liesInsideBorders(BoundingBox psi, out bool leftBorderInside, out bool rightBorderInside, out bool topBorderInside, out bool bottomBorderInside) {
			// All four flags are computed regardless of the result, so a caller can see which
			// sides stick out.
			leftBorderInside = (this.AbsolutePosition.X + this.borderLeft <= psi.absolutePosition.X + psi.borderLeft && psi.absolutePosition.X + psi.borderLeft <= this.AbsolutePosition.X + this.borderRight);
			rightBorderInside = (this.AbsolutePosition.X + this.borderLeft <= psi.absolutePosition.X + psi.borderRight && psi.absolutePosition.X + psi.borderRight <= this.AbsolutePosition.X + this.borderRight);
			topBorderInside = (this.AbsolutePosition.Y + this.borderTop <= psi.absolutePosition.Y + psi.borderTop && psi.absolutePosition.Y + psi.borderTop <= this.AbsolutePosition.Y + this.borderBottom);
			bottomBorderInside = (this.AbsolutePosition.Y + this.borderTop <= psi.absolutePosition.Y + psi.borderBottom && psi.absolutePosition.Y + psi.borderBottom <= this.AbsolutePosition.Y + this.borderBottom);

			return (topBorderInside && bottomBorderInside && leftBorderInside && rightBorderInside);

		}

		/// <summary>
		/// Berechnet, ob der übergebene Punkt innerhalb vom aktuellen Objekt liegt
		/// </summary>
		/// <param name="position">Punkt, für den geprüft werden soll, ob er im aktuellen Objekt liegt</param>
		/// <returns>true, wenn der Punkt innerhalb vom aktuellen Objekt liegt, sonst false</returns>
		public bool liesInsideBorders(PointF_2D position) {
			// Point test with inclusive edges, using inner borders; the Y range is checked only
			// when X lies inside.
			bool pointInside = (this.AbsolutePosition.X + this.borderLeft <= position.X && position.X <= this.AbsolutePosition.X + this.borderRight);
			if (pointInside) {
				pointInside = (this.AbsolutePosition.Y + this.borderTop <= position.Y && position.Y <= this.AbsolutePosition.Y + this.borderBottom);
				if (pointInside) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Same overlap test as collisionDetection, but on the margin extents.
		/// </summary>
		public bool marginCollisionDetection(BoundingBox psi) {
			float lengthX = Math.Min(this.AbsolutePosition.X + this.borderMarginRight, psi.absolutePosition.X + psi.borderMarginRight) - Math.Max(this.AbsolutePosition.X + this.borderMarginLeft, psi.absolutePosition.X + psi.borderMarginLeft);
			float lengthY = Math.Min(this.AbsolutePosition.Y + this.borderMarginBottom, psi.absolutePosition.Y + psi.borderMarginBottom) - Math.Max(this.AbsolutePosition.Y + this.borderMarginTop, psi.absolutePosition.Y + psi.borderMarginTop);

			if (lengthX > 0 && lengthY > 0) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Margin-extent version of liesInsideBorders, with the same inclusive bounds.
		/// </summary>
		public bool liesInsideMargins(BoundingBox psi) {

			bool leftBorderInside = (this.AbsolutePosition.X + this.borderMarginLeft <= psi.absolutePosition.X + psi.borderMarginLeft && psi.absolutePosition.X + psi.borderMarginLeft <= this.AbsolutePosition.X + this.borderMarginRight);
			bool rightBorderInside = (this.AbsolutePosition.X + this.borderMarginLeft <= psi.absolutePosition.X + psi.borderMarginRight && psi.absolutePosition.X + psi.borderMarginRight <= this.AbsolutePosition.X + this.borderMarginRight);
			if (leftBorderInside && rightBorderInside) {
				bool topBorderInside = (this.AbsolutePosition.Y + this.borderMarginTop <= psi.absolutePosition.Y + psi.borderMarginTop && psi.absolutePosition.Y + psi.borderMarginTop <= this.AbsolutePosition.Y + this.borderMarginBottom);
				bool bottomBorderInside = (this.AbsolutePosition.Y + this.borderMarginTop <= psi.absolutePosition.Y + psi.borderMarginBottom && psi.absolutePosition.Y + psi.borderMarginBottom <= this.AbsolutePosition.Y + this.borderMarginBottom);
				if (topBorderInside && bottomBorderInside) {
					return true;
				}
			}

			return false;
		}

		public bool liesInsideMargins(PointF_2D position) {
			bool pointInside = (this.AbsolutePosition.X + this.borderMarginLeft <= position.X && position.X <= this.AbsolutePosition.X + this.borderMarginRight);
			if (pointInside) {
				pointInside = (this.AbsolutePosition.Y + this.borderMarginTop <= position.Y && position.Y <= this.AbsolutePosition.Y + this.borderMarginBottom);
				if (pointInside) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Same loop as computeNonOverlappingPositionWithMargin, but with the inner borders and a
		/// 0.0001 threshold.
		/// </summary>
		public void computeNonOverlappingPosition(BoundingBox placementPsi, ColDirEnum direction, PointF_2D position) {
			this.RelativePosition = new PointF_2D(position.X, position.Y);
			this.setAbsolutePositionFromParent();

			float previousPositionCoordinate = 0;
			//if the position changes through CalculatePositionAlongDirection than recalculate positions recursivly
			bool positionChanges = false;
			do {
				switch (direction) {
					case ColDirEnum.Left:
					case ColDirEnum.Right:
						previousPositionCoordinate = relativePosition.X;
						placementPsi.calculatePositionAlongDirection(this, direction);
						positionChanges = (Math.Abs(previousPositionCoordinate - relativePosition.X) > 0.0001);
						break;
					case ColDirEnum.Up:
					case ColDirEnum.Down:
						previousPositionCoordinate = relativePosition.Y;
						placementPsi.calculatePositionAlongDirection(this, direction);
						positionChanges = (Math.Abs(previousPositionCoordinate - relativePosition.Y) > 0.0001);
						break;
					default:
						throw new ArgumentOutOfRangeException("direction");
				}
			} while (positionChanges);
		}

		/// <summary>
		/// gets the first object from the tree that is of type T and located at clickPosition
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="clickPosition"></param>
		/// <param name="clickIsWithinBoundingBox"></param>
		/// <returns></returns>
		public T getClickedObjectOfType<T>(PointF_2D clickPosition, out bool clickIsWithinBoundingBox) where T : class {
			// clickIsWithinBoundingBox reports whether this box contains the point even when the
			// search returns null. A box whose object matches T is returned before its children
			// are examined, so the outermost matching box in the path wins.
			object foundObject = this.dataObject;
			clickIsWithinBoundingBox = this.liesInsideBorders(clickPosition);
			if (clickIsWithinBoundingBox) {
				if (foundObject is T) {
					return foundObject as T;
				}
			}
			else {
				// A click outside this box skips its whole subtree, including children whose
				// extents reach past it.
				return null;
			}

			//search childrens for getting more specific results

			for (int i = 0, length = childElements.Count; i < length; i++) {
				BoundingBox boundingBox = childElements[i];
				bool childBoundingBoxIsWithinParent = false;
				// Children are tried in list order and the first non-null result is returned;
				// their containment flag is not used here.
				object resultFromRecursivCall = boundingBox.getClickedObjectOfType<T>(clickPosition, out childBoundingBoxIsWithinParent);
				if (resultFromRecursivCall != null)
					return resultFromRecursivCall as T;
			}

			return null;
		}

		/// <summary>
		/// gets all objects of type T located inside the region
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="region"></param>
		/// <returns></returns>
		public IEnumerable<T> getObjectsInRegion<T>(BoundingBox region) where T : class {
			return this.getObjectsInRegion<T>(region, true);
		}

		/// <summary>
		/// gets all objects of type T located within region
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="region"></param>
		/// <param name="liesInside">true, if object must completly be within region, false, if may collide with border</param>
		/// <returns></returns>
		public IEnumerable<T> getObjectsInRegion<T>(BoundingBox region, bool liesInside) where T : class {

			// A matching box that qualifies is returned without its descendants; a matching box
			// that fails the test still has its children searched.
			if (this.dataObject is T) {
				List<T> result;

				if (liesInside) {
					if (region.liesInsideBorders(this)) {
						result = new List<T>();
						result.Add(this.dataObject as T);
						return result;
					}
				}
				else {
					if (region.collisionDetection(this)) {
						result = new List<T>();
						result.Add(this.dataObject as T);
						return result;
					}
				}
			}

			// SelectMany is lazy, so the children are searched only when the caller enumerates the
			// result, using positions as they are at that time.
			return childElements.SelectMany(psi => psi.getObjectsInRegion<T>(region, liesInside));
		}

		#endregion methods

		#region private methods

		/// <summary>
		/// Size is right minus left and bottom minus top: borders -1 and 3 give width 4 with the
		/// corner at X -1.
		/// </summary>
		protected void calculateRectangle() {
			upperLeftCorner = new PointF_2D(borderLeft, borderTop);
			size = new SizeF_2D(borderRight - borderLeft, borderBottom - borderTop);
			boundingRectangle = RectangleF_2D.createFromLocationAndSize(upperLeftCorner, size);
		}

		protected void calculateMarginRectangle() {
			upperLeftMarginCorner = new PointF_2D(borderMarginLeft, borderMarginTop);
			marginSize = new SizeF_2D(borderMarginRight - borderMarginLeft, borderMarginBottom - borderMarginTop);
			boundingMarginRectangle = RectangleF_2D.createFromLocationAndSize(upperLeftMarginCorner, marginSize);
		}

		/// <summary>
		/// Returning on this == toBePlaced also skips the placed box's own subtree. A colliding
		/// symbol pushes the box and returns without visiting its own children; other boxes forward
		/// the walk.
		/// </summary>
		private void calculateMarginPositionAlongDirection(BoundingBox toBePlaced, ColDirEnum direction) {
			if (this == toBePlaced)
				return;

			if (isSymbol) {
				if (this.marginCollisionDetection(toBePlaced)) {
					float moveDistance = 0;
					switch (direction) {
						case ColDirEnum.Left:
							// The distance is the symbol's left margin minus the box's right
							// margin: with the symbol's edge at 10 and the box's at 12, the box
							// moves by -2 so the edges meet.
							moveDistance = this.absolutePosition.X + this.borderMarginLeft - (toBePlaced.absolutePosition.X + toBePlaced.borderMarginRight);
							// Relative and absolute positions move together so later checks in
							// this pass see the new position; the placed box's children keep their
							// absolute positions.
							toBePlaced.relativePosition.X += moveDistance;
							toBePlaced.absolutePosition.X += moveDistance;
							return;
						case ColDirEnum.Right:
							moveDistance = this.absolutePosition.X + this.borderMarginRight - (toBePlaced.absolutePosition.X + toBePlaced.borderMarginLeft);
							toBePlaced.relativePosition.X += moveDistance;
							toBePlaced.absolutePosition.X += moveDistance;
							return;
						case ColDirEnum.Up:
							moveDistance = this.absolutePosition.Y + this.borderMarginTop - (toBePlaced.absolutePosition.Y + toBePlaced.borderMarginBottom);
							toBePlaced.relativePosition.Y += moveDistance;
							toBePlaced.absolutePosition.Y += moveDistance;
							return;
						case ColDirEnum.Down:
							moveDistance = this.absolutePosition.Y + this.borderMarginBottom - (toBePlaced.absolutePosition.Y + toBePlaced.borderMarginTop);
							toBePlaced.relativePosition.Y += moveDistance;
							toBePlaced.absolutePosition.Y += moveDistance;
							return;
						default:
							throw new ArgumentOutOfRangeException("direction");
					}
				}
			}

			for (int i = 0, length = ChildElements.Count; i < length; i++) {
				BoundingBox boundingBox = ChildElements[i];
				boundingBox.calculateMarginPositionAlongDirection(toBePlaced, direction);
			}
		}

		/// <summary>
		/// Same walk as calculateMarginPositionAlongDirection, but with inner borders and
		/// collisionDetection.
		/// </summary>
		private void calculatePositionAlongDirection(BoundingBox toBePlaced, ColDirEnum direction) {
			if (this == toBePlaced)
				return;

			if (isSymbol) {
				if (this.collisionDetection(toBePlaced)) {
					switch (direction) {
						case ColDirEnum.Left:
							float moveDistance = this.absolutePosition.X + this.borderLeft - (toBePlaced.absolutePosition.X + toBePlaced.borderRight);
							toBePlaced.relativePosition.X += moveDistance;
							toBePlaced.absolutePosition.X += moveDistance;
							return;
						case ColDirEnum.Right:
							moveDistance = this.absolutePosition.X + this.borderRight - (toBePlaced.absolutePosition.X + toBePlaced.borderLeft);
							toBePlaced.relativePosition.X += moveDistance;
							toBePlaced.absolutePosition.X += moveDistance;
							return;
						case ColDirEnum.Up:
							moveDistance = this.absolutePosition.Y + this.borderTop - (toBePlaced.absolutePosition.Y + toBePlaced.borderBottom);
							toBePlaced.relativePosition.Y += moveDistance;
							toBePlaced.absolutePosition.Y += moveDistance;
							return;
						case ColDirEnum.Down:
							moveDistance = this.absolutePosition.Y + this.borderBottom - (toBePlaced.absolutePosition.Y + toBePlaced.borderTop);
							toBePlaced.relativePosition.Y += moveDistance;
							toBePlaced.absolutePosition.Y += moveDistance;
							return;
						default:
							throw new ArgumentOutOfRangeException("direction");
					}
				}
			}

			for (int i = 0, length = ChildElements.Count; i < length; i++) {
				BoundingBox boundingBox = ChildElements[i];
				boundingBox.calculatePositionAlongDirection(toBePlaced, direction);
			}
		}



		#endregion private methods
	}
}

/*
 * Keeps a viewport as an offset and a range on each axis and updates it from the display
 * interaction events it receives as a listener. mouseDown takes a snapshot of the viewport,
 * mouseMove derives a new offset or range from that snapshot and the cumulative delta, mouseUp
 * hands the touch to the friction controllers, and zoom scales the horizontal range. Programmatic
 * moves go through setXOffset and setYOffset, which can animate through a scroll controller whose
 * output returns through outputChanged. Every offset and range setter clamps to its limits and
 * notifies the registered zoom views, and the autoScroll flags decide which controller drives each
 * axis.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using SolnoLor.Common.Algorithms.Controller;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.RenderingCommon;

using GalmeTix.Interfaces;

namespace SolnoLor.RenderingCommon
{
    /// <summary>
    /// Sole Base Class for creatign views with 2D Cartesian Gestures.
    /// Based on the Abstraction of a DisplayInteractionManager and an CanvasRenderer as well as the CanvasRenderingManager, it is
    /// the sole implementation of the paradigm of how gestures are manipulating the view orientation.
    /// Implements and uses a friction scroll algorithm and a constant acceleration controller for horizontal and a friction scroll algorithm and a PT6 controller for vertical moving. 
    /// 
    /// Adding of IZoomView objects allow to provide supported members with information concerning the current viewport, allowing
    /// supported members to react on such changes (i.e. maybe updating portions they currently display)
    /// 
    /// One must override unitPosTouch, unitPosDoubleTouch, unitPosMove and unitPosUp, to provide extra functionality to gestures
    /// i.e. responding to all gestures concerning cursor position etc.
    /// Overriding dispose allows to dispose further resources.
    /// convertToUnitsReady allows to suppress premature interactions.
    /// </summary>
    public abstract class AbstractZoomView : CanvasRenderingManager, IControllerOutputListener, IDisplayInteractionListener
    {
        protected AbstractDisplayInteractionManager displayInteractionManager;

        protected float rangeX;
        protected float offsetX;
        protected float rangeY;
        protected float offsetY;

        protected float lastRangeX;
        protected float lastOffsetX;
        protected float lastRangeY;
        protected float lastOffsetY;

        protected bool usesManuallyControlledZoomMode;

        /// <summary>
        /// Offsets are unbounded and ranges are limited to 1 through 1e9 until callers change the
        /// limits. With only vertical scrolling enabled, setXOffset and the horizontal controller
        /// sync do nothing.
        /// </summary>
        public AbstractZoomView(AbstractDisplayInteractionManager displayInteractionManager, ICanvasRenderer renderer = null, ICanvasRenderingDisplay display = null) : base(renderer, display)
        {
            this.displayInteractionManager = displayInteractionManager;

            OffsetX_min = Single.MinValue;
            OffsetY_min = Single.MinValue;
            RangeX_min = 1;
            RangeY_min = 1;
            OffsetX_max = Single.MaxValue;
            OffsetY_max = Single.MaxValue;
            RangeX_max = 1e9f;
            RangeY_max = 1e9f;
            frictionScrollControllerX = new FrictionScrollController(this, 15, 15f);
            scrollControllerX = new ConstantAccelerationController(this, 15, 1500d);
            XScrollingEnabled = false;
            frictionScrollControllerY = new FrictionScrollController(this, 15, 15f);
            scrollControllerY = new PTnController(this, 15, 100d, 6);
            YScrollingEnabled = true;
        }

        #region Interaction Handling

        public void positionTouched(float relativePositionX, float relativePositionY)
        {
            // The subclass blocks all unit conversions here until it can map positions.
            if (!convertToUnitsReady())
            {
                return;
            }

            var unitPos = getPositionInUnits(relativePositionX, relativePositionY);

            unitPosTouched(unitPos, relativePositionX, relativePositionY);
        }

        protected abstract bool convertToUnitsReady();

        public bool TouchActive { get { return displayInteractionManager.TouchActive; } }

        public bool TouchMoving { get { return displayInteractionManager.TouchMoving; } }

        protected abstract void unitPosTouched(PointF_2D PosInUnits, float relPosX, float relPosY);

        public void positionDoubleTouched(float relativePositionX, float relativePositionY)
        {
            if (!convertToUnitsReady())
            {
                return;
            }

            var unitPos = getPositionInUnits(relativePositionX, relativePositionY);

            unitPosDoubleTouched(unitPos, relativePositionX, relativePositionY);
        }

        protected abstract void unitPosDoubleTouched(PointF_2D PosInUnits, float relPosX, float relPosY);

        public bool UsesManuallyControlledZoomMode
        {
            get { return usesManuallyControlledZoomMode; }
            set { usesManuallyControlledZoomMode = value; }
        }

        protected bool mouseZoomMode = false;

        protected DateTime mouseDownTimestamp = DateTime.MaxValue;
        public void mouseDown(float relativePositionX, float relativePositionY, bool rightMouseButton = false)
        {
            if (!convertToUnitsReady())
            {
                return;
            }

            // Taking hold of the view stops any vertical animation, so the drag sets OffsetY
            // directly.
            selectScrollControllerY(false);

            // Snapshot that mouseMove and zoom compute from; ranges are stored as at least 1.
            lastRangeX = Math.Max(1, RangeX);
            lastRangeY = Math.Max(1, RangeY);
            lastOffsetX = OffsetX;
            lastOffsetY = OffsetY;

            mouseDownTimestamp = DateTime.Now;

            frictionScrollControllerX.touchDown(OffsetX, OffsetY);
            frictionScrollControllerY.touchDown(OffsetX, OffsetY);

            var unitPos = getPositionInUnits(relativePositionX, relativePositionY);
            unitPosTouchDown(unitPos, relativePositionX, relativePositionY);

            // In manually controlled zoom mode, mouseZoomMode is left unchanged; otherwise the
            // right button selects zooming for this drag.
            if (!usesManuallyControlledZoomMode)
            {
                if (rightMouseButton)
                {
                    mouseZoomMode = true;
                }
                else
                {
                    mouseZoomMode = false;
                }
            }
        }

        protected abstract void unitPosTouchDown(PointF_2D PosInUnits, float relPosX, float relPosY);

        public void mouseUp(float relativePositionX, float relativePositionY)
        {
            // While an axis is animated by its scroll controller, its friction controller is not
            // told about the release.
            if (!autoScrollX)
            {
                frictionScrollControllerX.touchUp(OffsetX, OffsetY);
            }
            if (!autoScrollY)
            {
                frictionScrollControllerY.touchUp(OffsetX, OffsetY);
            }

            var unitPos = getPositionInUnits(relativePositionX, relativePositionY);

            unitPosTouchUp(unitPos, relativePositionX, relativePositionY);
        }

        protected abstract void unitPosTouchUp(PointF_2D PosInUnits, float relPosX, float relPosY);

        public void mouseMove(float relativeDisplayPositionX, float relativeDisplayPositionY, float deltaX, float deltaY)
        {
            // Zoom drag example: with lastRangeX 100, a delta of 0.25 gives 100 / 1.25 = 80, and
            // -0.5 gives 200. A delta of -1 divides by zero, giving infinity, which the RangeX
            // setter clamps to RangeX_max. The vertical range is skipped when ranges are locked,
            // because RangeX sets it then.
            if (mouseZoomMode)
            {
                if (Math.Abs(deltaX - 0) > 1e-08f)
                {
                    RangeX = Math.Abs(lastRangeX / (1 + deltaX));
                }
                if (!LockRanges && Math.Abs(deltaY - 0) > 1e-08f)
                {
                    RangeY = Math.Abs(lastRangeY / (1 - deltaY));
                }
            }
            else
            {
                // Pan example: with lastOffsetX 50, RangeX 100 and a delta of 0.1, the offset
                // becomes 40, so the content follows the finger. Near-zero deltas are skipped so
                // an axis that did not move is not set again.
                if (Math.Abs(deltaX - 0) > 1e-08f)
                {
                    OffsetX = (lastOffsetX - (deltaX * RangeX));
                }
                if (Math.Abs(deltaY - 0) > 1e-08f)
                {
                    OffsetY = (lastOffsetY - (deltaY * RangeY));
                }
            }

            if (TouchActive)
            {
                frictionScrollControllerX.touchMove(OffsetX, OffsetY);
                frictionScrollControllerY.touchMove(OffsetX, OffsetY);
            }

            var unitPos = getPositionInUnits(relativeDisplayPositionX, relativeDisplayPositionY);

            unitPosMove(unitPos, new PointF_2D(OffsetX, OffsetY), relativeDisplayPositionX, relativeDisplayPositionY);
        }

        protected abstract void unitPosMove(PointF_2D TappedPosInUnits, PointF_2D SheetPosInUnits, float relativeDisplayPositionX, float relativeDisplayPositionY);

        /// <summary>
        /// Example: lastRangeX 100 and scale 2 give 50. Only the horizontal range changes here; the
        /// vertical one follows only through LockRanges.
        /// </summary>
        public void zoom(float scale)
        {
            RangeX = Math.Abs(lastRangeX / scale);
        }

        protected List<IZoomView> zoomViews = new List<IZoomView>();

        public void addZoomView(IZoomView zoomable)
        {
            zoomViews.Add(zoomable);
        }

        #endregion Interaction Handling

        #region Viewport

        private readonly FrictionScrollController frictionScrollControllerX;
        private readonly AbstractNumberController scrollControllerX;

        public bool XScrollingEnabled { get; private set; }

        private readonly FrictionScrollController frictionScrollControllerY;
        private readonly AbstractNumberController scrollControllerY;

        public bool YScrollingEnabled { get; private set; }

        public bool LockRanges { get; set; }
        public float OffsetX_min { get; set; }
        public float OffsetY_min { get; set; }
        public float RangeX_min { get; set; }
        public float RangeY_min { get; set; }
        public float OffsetX_max { get; set; }
        public float OffsetY_max { get; set; }
        public float RangeX_max { get; set; }
        public float RangeY_max { get; set; }

        public virtual float OffsetX
        {
            get
            {
                return offsetX;
            }
            set
            {
                offsetX = Math.Min(OffsetX_max, Math.Max(OffsetX_min, value));
                foreach (var view in zoomViews)
                {
                    view.viewportXChanged(offsetX, RangeX);
                }
                if (XScrollingEnabled)
                {
                    // Keeps the X controller's current value in step with the drag; skipped while
                    // autoScrollX is on.
                    if (!autoScrollX)
                    {
                        scrollControllerX.setOnlyCurrentValueDirectly(offsetX);
                    }
                }
            }
        }
        public virtual float OffsetY
        {
            get
            {
                return offsetY;
            }
            set
            {
                offsetY = value;

                // Reaching either vertical limit stops friction scrolling, so it stops driving the
                // offset at the limit.
                if (offsetY > OffsetY_max)
                {
                    offsetY = OffsetY_max;
                    frictionScrollControllerY.stopTicking();
                }
                else if (offsetY < OffsetY_min)
                {
                    offsetY = OffsetY_min;
                    frictionScrollControllerY.stopTicking();
                }

                foreach (var view in zoomViews)
                {
                    view.viewportYChanged(offsetY, RangeY);
                }
                if (YScrollingEnabled)
                {
                    if (!autoScrollY)
                    {
                        // Keeps the Y auto controller's current value in step so a later animation
                        // starts from here.
                        scrollControllerY.setOnlyCurrentValueDirectly(offsetY);
                    }
                }
            }
        }
        public virtual float RangeX
        {
            get
            {
                return rangeX;
            }
            set
            {
                rangeX = Math.Min(RangeX_max, Math.Max(RangeX_min, value));
                if (LockRanges)
                {
                    // With locked ranges, the vertical range is tied to the horizontal one through
                    // aspectRatio; views then get the Y change both from the RangeY setter and
                    // from the loop below.
                    RangeY = RangeX / aspectRatio;
                    foreach (var view in zoomViews)
                    {
                        view.viewportXChanged(OffsetX, RangeX);
                        view.viewportYChanged(OffsetY, RangeY);
                    }
                }
                else
                {
                    foreach (var view in zoomViews)
                    {
                        view.viewportXChanged(OffsetX, RangeX);
                    }
                }
            }
        }
        public virtual float RangeY
        {
            get
            {
                return rangeY;
            }
            set
            {
                rangeY = Math.Min(RangeY_max, Math.Max(RangeY_min, value));
                foreach (var view in zoomViews)
                {
                    view.viewportYChanged(OffsetY, RangeY);
                }
            }
        }

        public void initialize(float offsetX, float rangeX, float offsetY, float rangeY)
        {
            // Vertical first, then horizontal: with LockRanges on, setting RangeX recomputes
            // RangeY, so the passed rangeY is replaced.
            setVerticalViewport(offsetY, rangeY);
            setHorizontalViewport(offsetX, rangeX);
        }

        public void setHorizontalViewport(float offsetX, float rangeX)
        {
            // Range is set before offset so the offset notification carries the new range; the
            // snapshot afterwards makes later drags and zooms start from this viewport.
            RangeX = rangeX;
            OffsetX = offsetX;

            lastRangeX = RangeX;
            lastOffsetX = OffsetX;
        }

        public void setVerticalViewport(float offsetY, float rangeY)
        {
            RangeY = rangeY;
            OffsetY = offsetY;

            lastRangeY = RangeY;
            lastOffsetY = OffsetY;
        }

        #endregion Viewport

        public override void displaySizeChanged(float displayWidthInPixel, float displayHeightInPixel)
        {
            base.displaySizeChanged(displayWidthInPixel, displayHeightInPixel);
            if (LockRanges)
            {
                // The vertical range is recomputed from aspectRatio, and the snapshot is refreshed
                // so a zoom drag starts from it.
                RangeY = RangeX / aspectRatio;
            }
            lastRangeY = RangeY;
        }

        #region Scroll Controller

        public void outputChanged(bool directlySet, double currentValue, double expectedValue)
        {
            // Controller output becomes the vertical offset through the setter, so it is clamped
            // and zoom views are notified.
            OffsetY = (float)currentValue;
        }

        private void selectScrollControllerX(bool autoScroll)
        {
            // Repeated calls with the same mode do nothing, so a running controller is not
            // restarted.
            if (autoScroll == autoScrollX)
            {
                return;
            }

            autoScrollX = autoScroll;
            // Entering automatic mode stops friction ticking before the controller starts; leaving
            // it stops the controller.
            if (autoScrollX)
            {
                frictionScrollControllerX.stopTicking();
                scrollControllerX.startControlling();
            }
            else
            {
                scrollControllerX.stopControlling();
            }
        }

        private void selectScrollControllerY(bool autoScroll)
        {
            if (autoScroll == autoScrollY)
            {
                return;
            }

            autoScrollY = autoScroll;
            if (autoScrollY)
            {
                frictionScrollControllerY.stopTicking();
                scrollControllerY.startControlling();
            }
            else
            {
                scrollControllerY.stopControlling();
            }
        }

        /// <summary>
        /// Both start automatic, so the first mouseDown switches the vertical controller off.
        /// </summary>
        private bool autoScrollX = true;
        private bool autoScrollY = true;

        /// <summary>
        /// Writes the field only: no zoom view notification and no controller sync.
        /// </summary>
        public void setOffsetXValueOnly(float offsetX)
        {
            this.offsetX = Math.Min(OffsetX_max, Math.Max(OffsetX_min, offsetX));
        }

        public void setXOffset(float offsetX, bool animated)
        {
            // Requests during a touch or while the axis is disabled are dropped; the target is
            // clamped to the offset limits.
            if (displayInteractionManager.TouchActive || !XScrollingEnabled)
            {
                return;
            }

            float expectedOffset = Math.Min(OffsetX_max, Math.Max(OffsetX_min, offsetX));
            if (animated)
            {
                selectScrollControllerX(true);
                scrollControllerX.setExpectedValue(expectedOffset);
            }
            else
            {
                scrollControllerX.setDirectly(expectedOffset);
            }
        }

        public void setOffsetYValueOnly(float offsetY)
        {
            this.offsetY = Math.Min(OffsetY_max, Math.Max(OffsetY_min, offsetY));
        }

        public void setYOffset(float offsetY, bool animated)
        {
            if (displayInteractionManager.TouchActive || !YScrollingEnabled)
            {
                return;
            }

            float expectedOffset = Math.Min(OffsetY_max, Math.Max(OffsetY_min, offsetY));
            // Animated moves switch the axis to its controller and set a target; otherwise
            // setDirectly is used and the mode is left as it was.
            if (animated)
            {
                selectScrollControllerY(true);
                scrollControllerY.setExpectedValue(expectedOffset);
            }
            else
            {
                scrollControllerY.setDirectly(expectedOffset);
            }
        }
        #endregion Scroll Controller

        #region IDisposable

        public virtual void dispose()
        {
            // Disposes the controllers in order. An exception is logged at debug level and not
            // rethrown, and any controllers after the one that failed are not disposed.
            try
            {
                scrollControllerX.Dispose();
                frictionScrollControllerX.Dispose();
                scrollControllerY.Dispose();
                frictionScrollControllerY.Dispose();
            }
            catch (Exception e)
            {
                MethodBase method = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(Common.Enums.LogLevel.Debug, string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), e);
            }
        }

        #endregion IDisposable
    }
}

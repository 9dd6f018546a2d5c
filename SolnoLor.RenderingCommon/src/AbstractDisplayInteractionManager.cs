/*
 * Turns pixel input from a platform subclass into display-relative events for registered
 * listeners. Subclasses call touchDown, move, touchUp, click, doubleClick and the zoom-gesture
 * methods. Each of these divides pixel positions by the size passed to displaySizeChanged, so
 * on-screen points fall between 0 and 1, and forwards them to every listener in registration
 * order. Shared state records whether a touch is active or moving, a capped finger count, and
 * whether a pinch is running or has just ended, which suppresses moves and clicks. Until
 * displaySizeChanged is called the size is 1 by 1, so pixel values pass through unchanged.
 */
using System;
using System.Collections.Generic;

using GalmeTix.Interfaces;

namespace SolnoLor.RenderingCommon
{
    public abstract class AbstractDisplayInteractionManager : IDisposable
    {
        /// <summary>
        /// Relative position of the last touch-down; move measures its deltas from here, not from
        /// the previous move.
        /// </summary>
        private float lastRelPosX;
        private float lastRelPosY;
        /// <summary>
        /// Pixel position of the last touch-down, used by click and doubleClick to tell a tap from
        /// a drag.
        /// </summary>
        protected float lastPixelX;
        protected float lastPixelY;

        public void addListener(IDisplayInteractionListener listener)
        {
            listeners.Add(listener);
        }

        protected List<IDisplayInteractionListener> listeners = new List<IDisplayInteractionListener>();
        private bool zoomGestureActive = false;

        protected int touchCount = 0;
        protected bool touchActive = false;
        protected bool touchMoving = false;

        protected float displayWidth = 1;
        protected float displayHeight = 1;
        protected float displayDpi = 96;

        protected int maxNumerOfFingers = 2;
        /// <summary>
        /// At 96 dpi this is 7.2 pixels on each axis.
        /// </summary>
        protected float movementThreshInch = 0.075f;

        protected AbstractDisplayInteractionManager()
        {
        }

        public bool ZoomGestureActive { get { return zoomGestureActive; } }
        /// <summary>
        /// Set when a pinch ends and kept until the next touchDown, so a click arriving after the
        /// gesture is ignored.
        /// </summary>
        protected bool interactionWasZoomGesture = false;

        public bool WasZoomGestureActive { get { return interactionWasZoomGesture; } }

        #region Display

        public void displaySizeChanged(float displayWidthInPixel, float displayHeightInPixel)
        {
            displayWidth = displayWidthInPixel;
            displayHeight = displayHeightInPixel;
        }

        public void Dispose()
        {
            dispose();
        }

        protected abstract void dispose();

        public float DisplayDpi { get { return displayDpi; } }

        public bool TouchActive { get { return touchActive; } }

        public bool TouchMoving { get { return touchMoving; } }

        #endregion Display

        #region Interaction Events

        protected void touchDown(float positionInPixelX, float positionInPixelY, bool leftMouseButton)
        {
            interactionWasZoomGesture = false;

            float relativeDisplayPositionX = positionInPixelX / displayWidth;
            float relativeDisplayPositionY = positionInPixelY / displayHeight;

            lastRelPosX = relativeDisplayPositionX;
            lastRelPosY = relativeDisplayPositionY;

            lastPixelX = positionInPixelX;
            lastPixelY = positionInPixelY;

            touchActive = true;
            touchMoving = false;

            // Example with the cap of 2: a third finger down leaves the count at 2, and touchUp
            // never takes it below 0.
            touchCount = Math.Min(maxNumerOfFingers, touchCount + 1);

            foreach (IDisplayInteractionListener listener in listeners)
            {
                // Listeners expect a right-button flag, so the left-button flag is inverted.
                listener.mouseDown(relativeDisplayPositionX, relativeDisplayPositionY, !leftMouseButton);
            }
        }

        protected void move(float positionInPixelX, float positionInPixelY)
        {
            // Moves are ignored without a preceding touchDown and while a pinch is running.
            if (!touchActive || zoomGestureActive)
            {
                return;
            }

            float relativeDisplayPositionX = positionInPixelX / displayWidth;
            float relativeDisplayPositionY = positionInPixelY / displayHeight;
            // Example: touch-down at 100 px and a move to 300 px on a 1000 px wide display give
            // 0.3 with delta 0.2; a further move to 350 px gives delta 0.25, because deltas
            // accumulate from touch-down.
            float deltaX = relativeDisplayPositionX - lastRelPosX;
            float deltaY = relativeDisplayPositionY - lastRelPosY;

            touchMoving = true;
            foreach (IDisplayInteractionListener listener in listeners)
            {
                listener.mouseMove(relativeDisplayPositionX, relativeDisplayPositionY, deltaX, deltaY);
            }
        }

        protected void zoomGestureStarted()
        {
            zoomGestureActive = true;
        }

        protected void zoomGestureCompleted()
        {
            if (zoomGestureActive)
            {
                zoomGestureActive = false;
                interactionWasZoomGesture = true;
            }
        }

        protected void zoomGestureMove(float scale)
        {
            if (!zoomGestureActive)
            {
                return;
            }

            foreach (IDisplayInteractionListener listener in listeners)
            {
                listener.zoom(scale);
            }
        }

        protected void touchUp(float positionInPixelX, float positionInPixelY)
        {
            // Any touchUp ends the touch, even if the finger count stays above zero.
            touchActive = false;
            touchMoving = false;
            touchCount = Math.Max(0, touchCount - 1);

            float relativeDisplayPositionX = positionInPixelX / displayWidth;
            float relativeDisplayPositionY = positionInPixelY / displayHeight;
            foreach (IDisplayInteractionListener listener in listeners)
            {
                listener.mouseUp(relativeDisplayPositionX, relativeDisplayPositionY);
            }
        }

        protected void click(float positionInPixelX, float positionInPixelY)
        {
            // Besides movement and a running pinch, a pinch that has just finished also blocks the
            // click; doubleClick checks only the first two.
            if (mouseDidMove(lastPixelX, positionInPixelX, lastPixelY, positionInPixelY) || ZoomGestureActive || WasZoomGestureActive)
            {
                return;
            }

            float relativeDisplayPositionX = positionInPixelX / displayWidth;
            float relativeDisplayPositionY = positionInPixelY / displayHeight;

            foreach (IDisplayInteractionListener listener in listeners)
            {
                listener.positionTouched(relativeDisplayPositionX, relativeDisplayPositionY);
            }
        }

        protected void doubleClick(float positionInPixelX, float positionInPixelY)
        {
            if (mouseDidMove(lastPixelX, positionInPixelX, lastPixelY, positionInPixelY) || ZoomGestureActive)
            {
                return;
            }

            float relativeDisplayPositionX = positionInPixelX / displayWidth;
            float relativeDisplayPositionY = positionInPixelY / displayHeight;

            foreach (IDisplayInteractionListener listener in listeners)
            {
                listener.positionDoubleTouched(relativeDisplayPositionX, relativeDisplayPositionY);
            }
        }

        protected bool mouseDidMove(float oldPosX, float newPosX, float oldPosY, float newPosY)
        {
            // Each axis is tested on its own rather than by distance. Example at 96 dpi: 8 px is
            // about 0.083 inch, above 0.075, so it counts as a move; 7 px is about 0.073 and does
            // not.
            float inchMovementX = Math.Abs(oldPosX - newPosX) / displayDpi;
            float inchMovementY = Math.Abs(oldPosY - newPosY) / displayDpi;

            return (inchMovementX > movementThreshInch || inchMovementY > movementThreshInch);
        }

        #endregion Interaction Events
    }
}

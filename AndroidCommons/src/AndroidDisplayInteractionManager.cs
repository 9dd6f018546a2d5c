/*
 * Turns Android touch, click, long-click and pinch events from one view into the base class's
 * pointer and zoom calls. SetView wires up the view's events and creates a scale detector. Each
 * touch goes to that detector first and then updates the last pointer position, which Click and
 * LongClick reuse because their events carry no coordinates. Pinch callbacks arrive through a
 * nested listener and become zoom start, move and completion calls. A finished zoom that changed
 * the scale makes the core adapt system breaks to the page width.
 */
using System;
using Android.Views;
using AndroidCommons.Core;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.RenderingCommon;

namespace AndroidCommons
{
    public class AndroidDisplayInteractionManager : AbstractDisplayInteractionManager
    {
        AndroidCore _androidCore;
        private View _view;
        private float _lastX;
        private float _lastY;
        private ScaleGestureListener _scaleGestureListener;
        private ScaleGestureDetector _scaleGestureDetector;

        public AndroidDisplayInteractionManager(AndroidCore androidCore) : base()
        {
            _androidCore = androidCore; 
            // Stores the display's vertical density in the inherited displayDpi field.
            displayDpi = androidCore.Context.Resources.DisplayMetrics.Ydpi;
        }

        public void SetView(View view)
        {
            // Handlers come off the previous view first, so a replaced view no longer feeds events
            // here.
            if (_view != null)
            {
                _view.Touch -= ViewOnTouch;
                _view.Click -= ViewOnClick;
                _view.LongClick -= ViewOnLongClick; 
            }
            _view = view;
            this._view.Touch += ViewOnTouch;
            this._view.Click += ViewOnClick;
            this._view.LongClick += ViewOnLongClick;
            // A new detector is built for each view because it is bound to that view's context.
            _scaleGestureListener = new ScaleGestureListener(this);
            _scaleGestureDetector = new ScaleGestureDetector(view.Context,_scaleGestureListener);
        }

        /// <summary>
        /// Subclasses Java.Lang.Object so Android can call it as a Java listener; each callback
        /// just forwards to the outer manager.
        /// </summary>
        private class ScaleGestureListener : Java.Lang.Object, ScaleGestureDetector.IOnScaleGestureListener
        {
            private readonly AndroidDisplayInteractionManager _master;

            public ScaleGestureListener(AndroidDisplayInteractionManager master)
            {
                _master = master;
            }

            public bool OnScale(ScaleGestureDetector detector)
            {
                return _master.OnScale(detector);
            }

            public bool OnScaleBegin(ScaleGestureDetector detector)
            {
               return _master.OnScaleBegin(detector);
            }

            public void OnScaleEnd(ScaleGestureDetector detector)
            {
                _master.OnScaleEnd(detector);
            }
        }

        /// <summary>
        /// A long press is reported to the base as a double click at the last touch position.
        /// </summary>
        private void ViewOnLongClick(object sender, View.LongClickEventArgs longClickEventArgs)
        {
            base.doubleClick(_lastX, _lastY);
        }

        private void ViewOnClick(object sender, EventArgs args)
        {
            base.click(_lastX, _lastY);
        }

        private void ViewOnTouch(object sender, View.TouchEventArgs touchEventArgs)
        {
            try
            {
                // The detector sees each event before it is handled here, so a pinch is recognized
                // from the same stream as the single-pointer calls below.
                _scaleGestureDetector.OnTouchEvent(touchEventArgs.Event);
                // GetX and GetY read the first pointer; these values also serve the next Click or
                // LongClick.
                _lastX = touchEventArgs.Event.GetX();
                _lastY = touchEventArgs.Event.GetY();
                // Leaving Handled false lets the view's own touch handling run, and that handling
                // is what raises Click and LongClick.
                touchEventArgs.Handled = false;
                switch (touchEventArgs.Event.ActionMasked)
                {
                    case MotionEventActions.Down:
                        base.touchDown(_lastX, _lastY, true);
                        break;
                    case MotionEventActions.Up:
                        base.touchUp(_lastX, _lastY);
                        break;
                    case MotionEventActions.Move:
                        base.move(_lastX, _lastY); 
                        break;
                    // A cancelled gesture ends like a lifted finger, so the base is not left with
                    // a pointer down.
                    case MotionEventActions.Cancel:
                        base.touchUp(_lastX, _lastY); 
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.DefaultLogger.logError(LogLevel.Error, "AndroidDisplayInteractionManager.ViewOnTouch", e);
                // Besides being logged, the error is shown to the user through the core.
                _androidCore.MessageOccurred(MessageBoxType.Error, e.Message, MessageBoxTopic.Default, null);
            }
        }

        public bool OnScale(ScaleGestureDetector detector)
        {
            try
            {
                base.zoomGestureMove(detector.ScaleFactor);
                // Returning false makes Android's detector keep accumulating, so ScaleFactor stays
                // relative to the gesture's start rather than the previous step; a span going from
                // 100 to 110 to 121 reports 1.1 and then 1.21.
                return false;
            }
            catch (Exception e)
            {
                Logger.DefaultLogger.logError(LogLevel.Error, "AndroidDisplayInteractionManager.OnScale", e);
                return false;
            }
        }

        public bool OnScaleBegin(ScaleGestureDetector detector)
        {
            try
            {
                // Returning true accepts the gesture; returning false after an error makes the
                // detector ignore it.
                base.zoomGestureStarted();
                return true;
            }
            catch (Exception e)
            {
                Logger.DefaultLogger.logError(LogLevel.Error, "AndroidDisplayInteractionManager.OnScaleBegin", e);
                return false;
            }
        }

        public void OnScaleEnd(ScaleGestureDetector detector)
        {
            base.zoomGestureCompleted();
            if (detector.ScaleFactor != 1)
            {
                //If user just taps twice, no zoom -> no need for the re-adaption.
                _androidCore.adaptSystemBreaksToPageWidth();
            }
        }

        /// <summary>
        /// Only the event handlers are detached; the view and detector references stay.
        /// </summary>
        protected override void dispose()
        {
            if (_view != null)
            {
                _view.Touch -= ViewOnTouch;
                _view.Click -= ViewOnClick;
                _view.LongClick -= ViewOnLongClick;
            }
        }
    }
}

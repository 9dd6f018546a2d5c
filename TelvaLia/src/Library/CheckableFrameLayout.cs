/*
 * Keeps a checked flag on a FrameLayout and shows it through the background and the drawable
 * state. Setting Checked swaps the background between the list item drawable and none, then
 * refreshes the drawable state. OnCreateDrawableState then adds state_checked while checked.
 * Toggle flips the flag through the same setter.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using System;

namespace TelvaLia.Library
{
    /// <summary>
    /// Frame Layout which can also be checked
    /// </summary>
    public class CheckableFrameLayout : FrameLayout, ICheckable
    {
        public CheckableFrameLayout(Context context) :
            base(context)
        {
            // Kept so the Checked setter can load the background drawable, so every constructor
            // must store it.
            _context = context;
        }

        public CheckableFrameLayout(Context context, IAttributeSet attrs) :
            base(context, attrs)
        {
            _context = context;
        }

        public CheckableFrameLayout(Context context, IAttributeSet attrs, int defStyle) :
            base(context, attrs, defStyle)
        {
            _context = context;
        }

        public void Toggle()
        {
            // Uses the setter rather than the field, so the background and drawable state update
            // too.
            Checked = !Checked;
        }

        private static readonly int[] CHECKED_STATE_SET = new int[] {
        Android.Resource.Attribute.StateChecked
    };

        private bool _checked = false;
        private Context _context;

        /// <summary>
        /// Is checked property.
        /// If true displays background, otherwise not.
        /// </summary>
        public bool Checked
        {
            get
            {
                return _checked;
            }
            set
            {
                _checked = value;
                if (_checked)
                {
                    // Include checked state set to draw background
                    this.Background = ContextCompat.GetDrawable(_context, Resource.Drawable.list_item_shape_background);
                }
                else
                {
                    // Reset Background without checked state set
                    this.Background = null;
                }
                // Makes Android call OnCreateDrawableState again, which adds or drops
                // state_checked.
                this.RefreshDrawableState();
            }
        }

        protected override int[] OnCreateDrawableState(int extraSpace)
        {
            // Requests extra slots for CHECKED_STATE_SET so MergeDrawableStates has room in the
            // returned array.
            int[] drawableState = base.OnCreateDrawableState(extraSpace + CHECKED_STATE_SET.Length);

            if (Checked)
            {
                MergeDrawableStates(drawableState, CHECKED_STATE_SET);
            }

            return drawableState;
        }
    }
}

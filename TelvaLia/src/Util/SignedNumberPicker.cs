/*
 * Maps a signed range, by default -48 to +48, onto NumberPicker's zero-based internal range in
 * reverse, so internal 0 is the signed maximum. A formatter turns internal values back into signed
 * text. Reflection empties the input filters on the picker's private text field.
 */
using Android.Content;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Widget;
using static Android.Widget.NumberPicker;

namespace TelvaLia.Util
{
    public class SignedNumberPicker : NumberPicker
    {
        private int _signedMinValue = -48;
        private int _signedMaxValue = 48;

        public SignedNumberPicker(Context context) : base(context)
        {
            initialize();
        }

        public SignedNumberPicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            initialize();
        }

        public SignedNumberPicker(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            initialize();
        }

        private void initialize()
        {
            SetFormatter(new NegativeNumberPickerFormatter(this));

            // GetDeclaredField sees only fields declared on the exact class, so the field is
            // looked up through a plain NumberPicker's class rather than this subclass.
            var inputTextField = new NumberPicker(Context)
                .Class
                .GetDeclaredField("mInputText");
            inputTextField.Accessible = true;

            var editText = inputTextField
                .Get(this) as EditText;
            editText
                .SetFilters(new InputFilterDummy[] { });
        }

        public override int MinValue
        {
            get { return _signedMinValue; }
            // Set MinValue before MaxValue, because the internal maximum is computed from the
            // current signed minimum.
            set
            {
                _signedMinValue = value;
                base.MinValue = 0;
            }
        }

        public override int MaxValue
        {
            get { return _signedMaxValue; }
            set
            {
                _signedMaxValue = value;
                // With min -48 and max 48, the internal range becomes 0 to 96.
                base.MaxValue = _signedMaxValue - _signedMinValue;
            }
        }

        public int SignedValue
        {
            // With the defaults, internal 0 reads as +48 and internal 96 reads as -48.
            get { return _signedMaxValue - base.Value; }
            set { base.Value = _signedMaxValue - value; }
        }

        private class NegativeNumberPickerFormatter : Java.Lang.Object, IFormatter
        {
            private SignedNumberPicker _picker;

            public NegativeNumberPickerFormatter(SignedNumberPicker _signedNumberPicker)
            {
                _picker = _signedNumberPicker;
            }

            public string Format(int value)
            {
                // Reads the overridden MaxValue, which is the signed maximum. The format shows 5
                // as +5, -5 as -5 and zero as 0.
                return (_picker.MaxValue - value).ToString("+#;-#;0");
            }
        }

        public class InputFilterDummy : Java.Lang.Object, IInputFilter
        {
            public Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, Android.Text.ISpanned dest, int dstart, int dend)
            {
                return source;
            }
        }
    }
}

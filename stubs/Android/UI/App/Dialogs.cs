// Stand-in for Android.App.Dialog and AlertDialog(.Builder) and the Android.Content dialog interfaces
// (Mono.Android): a shown dialog sits on the host's dialog stack until it is dismissed; an alert dialog is built
// as a view tree (title, message, the caller's view, list items, buttons) whose buttons and items a person presses
// through Host; pressing a button runs its handler and closes the dialog, as Android does.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.Res;
using Android.Views;
using Android.Widget;

namespace Android.Content
{
    public interface IDialogInterface
    {
        void Dismiss();
        void Cancel();
    }

    public interface IDialogInterfaceOnClickListener
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.App
{
    using Android.Content;

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context)
        {
            Context = context;
            Window = new Window(context);
        }

        public Context Context { get; }
        public Window Window { get; }
        public bool IsShowing { get; private set; }
        internal bool Cancelable { get; private set; } = true;
        internal string Title { get; set; }
        internal virtual string Message => null;
        internal View ContentView => Window.DecorView;
        internal AndroidX.Fragment.App.DialogFragment Fragment { get; set; }
        public void SetCancelable(bool flag) => Cancelable = flag;
        public void SetContentView(View view) => Window.SetContentView(view);

        public virtual void Show()
        {
            Host.CheckUiThread();
            if (IsShowing) return;
            IsShowing = true;
            Host.dialogs.Add(this);
            Host.Print("[dialog] " + Title + (string.IsNullOrEmpty(Message) ? "" : ": " + Message.Replace("\n", " ")));
        }

        /// <summary>Closes the dialog; from another thread it is closed on the UI thread, as Android does.</summary>
        public void Dismiss()
        {
            if (!Host.IsUiThread)
            {
                Host.Post(Dismiss);
                return;
            }
            if (!IsShowing) return;
            IsShowing = false;
            Host.dialogs.Remove(this);
            Fragment?.DialogDismissed();
        }

        /// <summary>
        /// Cancel here only dismisses the dialog; on Android, cancel() first notifies the dialog's
        /// OnCancelListener and then dismisses it.
        /// </summary>
        public void Cancel() => Dismiss();
    }

    public class AlertDialog : Dialog
    {
        private readonly Builder _builder;
        private readonly Dictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> _buttons;

        protected AlertDialog(Builder builder) : base(builder.Context)
        {
            _builder = builder;
            _buttons = builder.ButtonsForDialog;
            Title = builder.TitleText;
            SetCancelable(builder.IsCancelable);
            CheckedItem = builder.CheckedItemIndex;

            var content = new LinearLayout(Context) { Orientation = Orientation.Vertical, Padding = ViewLayout.Dp(8) };
            if (Title != null) content.AddView(Row(new TextView(Context) { Text = Title, TextSize = 20 }));
            if (builder.MessageText != null) content.AddView(Row(new TextView(Context) { Text = builder.MessageText }));
            if (builder.View != null)
            {
                (builder.View.Parent as ViewGroup)?.RemoveView(builder.View);
                content.AddView(builder.View);
            }
            for (int i = 0; i < Items.Length; i++)
            {
                int which = i;
                var row = (CheckedTextView)Row(new CheckedTextView(Context) { Text = Items[i] });
                row.Click += (s, e) => ChooseItem(which);
                content.AddView(row);
            }
            var bar = new LinearLayout(Context) { Orientation = Orientation.Horizontal };
            foreach (int which in new[] { (int)DialogButtonType.Neutral, (int)DialogButtonType.Negative, (int)DialogButtonType.Positive })
            {
                if (!_buttons.ContainsKey(which)) continue;
                var button = new Button(Context) { Text = _buttons[which].Text };
                button.Click += (s, e) => PressButton(which);
                bar.AddView(button);
            }
            bar.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            bar.LayoutGravity = GravityFlags.Right;
            content.AddView(bar);
            SetContentView(content);
            UpdateChecks();
        }

        private static View Row(View view)
        {
            view.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            return view;
        }

        internal string[] Items => _builder.ItemTexts ?? new string[0];
        internal int CheckedItem { get; private set; }
        internal override string Message => _builder.MessageText;

        /// <summary>Button captions by name (positive, negative, neutral) for the host.</summary>
        internal IEnumerable<KeyValuePair<string, string>> Buttons => _buttons.OrderBy(b => b.Key).Select(b => new KeyValuePair<string, string>(((DialogButtonType)b.Key).ToString().ToLowerInvariant(), b.Value.Text));

        internal void PressButton(int which)
        {
            if (!_buttons.TryGetValue(which, out var button)) throw new InvalidOperationException("the dialog has no " + ((DialogButtonType)which).ToString().ToLowerInvariant() + " button");
            button.Handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        internal void ChooseItem(int which)
        {
            if (which < 0 || which >= Items.Length) throw new ArgumentOutOfRangeException(nameof(which), "the dialog has " + Items.Length + " items");
            if (_builder.IsSingleChoice)
            {
                CheckedItem = which;
                UpdateChecks();
            }
            _builder.ItemListener?.OnClick(this, which);
            // A plain item list closes on a tap; a single-choice list stays until a button or the listener closes it.
            if (!_builder.IsSingleChoice) Dismiss();
        }

        private void UpdateChecks()
        {
            if (!_builder.IsSingleChoice) return;
            foreach (var row in ((ViewGroup)ContentView).Children().OfType<CheckedTextView>().Select((r, i) => (r, i)))
                row.r.Checked = row.i == CheckedItem;
        }

        public class Builder : Java.Lang.Object
        {
            public Builder(Context context) { Context = context; }

            internal Context Context { get; }
            internal string TitleText { get; private set; }
            internal string MessageText { get; private set; }
            internal View View { get; private set; }
            internal bool IsCancelable { get; private set; } = true;
            internal string[] ItemTexts { get; private set; }
            internal bool IsSingleChoice { get; private set; }
            internal int CheckedItemIndex { get; private set; } = -1;
            internal IDialogInterfaceOnClickListener ItemListener { get; private set; }
            internal readonly Dictionary<int, (string, EventHandler<DialogClickEventArgs>)> ButtonsForDialog = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

            private string Text(int id) => Context.Resources.GetString(id);

            public Builder SetTitle(string title) { TitleText = title; return this; }
            public Builder SetTitle(int titleId) => SetTitle(Text(titleId));
            public Builder SetMessage(string message) { MessageText = message; return this; }
            public Builder SetMessage(int messageId) => SetMessage(Text(messageId));
            public Builder SetView(View view) { View = view; return this; }
            public Builder SetCancelable(bool cancelable) { IsCancelable = cancelable; return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { ButtonsForDialog[(int)DialogButtonType.Positive] = (text, handler); return this; }
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetPositiveButton(Text(textId), handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { ButtonsForDialog[(int)DialogButtonType.Negative] = (text, handler); return this; }
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetNegativeButton(Text(textId), handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { ButtonsForDialog[(int)DialogButtonType.Neutral] = (text, handler); return this; }
            public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetNeutralButton(Text(textId), handler);

            public Builder SetItems(int itemsId, IDialogInterfaceOnClickListener listener)
            {
                ItemTexts = Context.Resources.GetStringArray(itemsId);
                ItemListener = listener;
                IsSingleChoice = false;
                return this;
            }

            public Builder SetSingleChoiceItems(int itemsId, int checkedItem, IDialogInterfaceOnClickListener listener)
            {
                SetItems(itemsId, listener);
                IsSingleChoice = true;
                CheckedItemIndex = checkedItem;
                return this;
            }

            protected virtual AlertDialog NewDialog() => new AlertDialog(this);

            public AlertDialog Create() => NewDialog();

            public AlertDialog Show()
            {
                AlertDialog dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }
}

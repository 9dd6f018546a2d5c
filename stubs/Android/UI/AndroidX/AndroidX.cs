// Stand-in for the AndroidX libraries the app uses (AppCompat, Fragment, Core) and Google.Android.Material's
// FloatingActionButton and Snackbar: AppCompatActivity with its action bar and fragment manager, dialog fragments
// shown on the host's dialog stack, permission requests answered by the host (granted), resources by id, a search
// view whose query the host types, and a snackbar printed like a toast.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Drawable = Android.Graphics.Drawables.Drawable;

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Activity
    {
        private FragmentManager _fragmentManager;
        public FragmentManager SupportFragmentManager => _fragmentManager ??= new FragmentManager(this);
    }

    public class FragmentManager : Java.Lang.Object
    {
        private readonly List<(string Tag, Fragment Fragment)> _fragments = new List<(string, Fragment)>();

        internal FragmentManager(FragmentActivity activity) { Activity = activity; }
        internal FragmentActivity Activity { get; }

        public Fragment FindFragmentByTag(string tag) => _fragments.LastOrDefault(f => f.Tag == tag).Fragment;

        internal void Add(Fragment fragment, string tag) => _fragments.Add((tag, fragment));
        internal void Remove(Fragment fragment) => _fragments.RemoveAll(f => f.Fragment == fragment);
    }

    public class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; internal set; }
        public Bundle Arguments { get; set; }
        public Resources Resources => Activity.Resources;
        public string Tag { get; internal set; }

        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnSaveInstanceState(Bundle outState) { }

        public string GetString(int resId) => Activity.GetString(resId);
        public void StartActivity(Intent intent) => Activity.StartActivity(intent);
    }

    public class DialogFragment : Fragment
    {
        private FragmentManager _manager;

        public Dialog Dialog { get; private set; }
        public bool Cancelable { get; set; } = true;

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);

        /// <summary>Adds the fragment under the tag and shows the dialog it makes.</summary>
        public void Show(FragmentManager manager, string tag)
        {
            _manager = manager;
            Activity = manager.Activity;
            Tag = tag;
            manager.Add(this, tag);
            try
            {
                // Here the lifecycle runs at once inside Show, with no saved state and no
                // OnCreateView; in AndroidX, Show commits a transaction and OnCreate,
                // OnCreateDialog and OnStart run later on the main thread.
                OnCreate(null);
                Dialog = OnCreateDialog(null);
            }
            catch
            {
                manager.Remove(this);
                throw;
            }
            if (Dialog == null)
            {
                manager.Remove(this);
                return;
            }
            Dialog.Fragment = this;
            if (!Cancelable) Dialog.SetCancelable(false);
            Dialog.Show();
            OnStart();
            OnResume();
        }

        public void Dismiss()
        {
            if (Dialog != null && Dialog.IsShowing) Dialog.Dismiss();
            else DialogDismissed();
        }

        /// <summary>Called when the dialog closes; removes the fragment.</summary>
        public virtual void OnDismiss(IDialogInterface dialog) => _manager?.Remove(this);

        internal void DialogDismissed() => OnDismiss(Dialog);
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
    {
        private ActionBar _actionBar;

        /// <summary>The action bar the theme (PsMainTheme) gives the activity.</summary>
        public ActionBar SupportActionBar => _actionBar ??= new ActionBar(this);

        /// <summary>
        /// Always false here; AppCompat's version navigates to the parent activity named in the
        /// manifest and returns true when there is one.
        /// </summary>
        public virtual bool OnSupportNavigateUp() => false;

        internal override void MenuVisibilityChanged(bool visible) => _actionBar?.MenuVisibilityChanged(visible);
    }

    public class ActionBar : Java.Lang.Object
    {
        public interface IOnMenuVisibilityListener
        {
            void OnMenuVisibilityChanged(bool isVisible);
        }

        private readonly Activity _activity;
        private readonly List<IOnMenuVisibilityListener> _listeners = new List<IOnMenuVisibilityListener>();

        internal ActionBar(Activity activity) { _activity = activity; }

        public bool IsShowing => _activity.Window.ActionBarView.Visibility == ViewStates.Visible;
        public void Show() => _activity.Window.ActionBarView.Visibility = ViewStates.Visible;
        public void Hide() => _activity.Window.ActionBarView.Visibility = ViewStates.Gone;
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => _activity.Window.ActionBarView.HomeAsUp = showHomeAsUp;
        public void SetDisplayShowTitleEnabled(bool showTitle) => _activity.Window.ActionBarView.ShowTitle = showTitle;
        public void AddOnMenuVisibilityListener(IOnMenuVisibilityListener listener) => _listeners.Add(listener);
        public void RemoveOnMenuVisibilityListener(IOnMenuVisibilityListener listener) => _listeners.Remove(listener);

        internal void MenuVisibilityChanged(bool visible)
        {
            foreach (var listener in _listeners.ToList()) listener.OnMenuVisibilityChanged(visible);
        }
    }

    public static class AppCompatDelegate
    {
        public static bool CompatVectorFromResourcesEnabled { get; set; }
    }

    public class AlertDialog : Android.App.AlertDialog
    {
        protected AlertDialog(Builder builder) : base(builder) { }

        public new class Builder : Android.App.AlertDialog.Builder
        {
            public Builder(Context context) : base(context) { }

            protected override Android.App.AlertDialog NewDialog() => new AlertDialog(this);

            public new AlertDialog Create() => (AlertDialog)base.Create();

            public new AlertDialog Show() => (AlertDialog)base.Show();
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class SearchView : LinearLayout
    {
        public interface IOnQueryTextListener
        {
            bool OnQueryTextChange(string newText);
            bool OnQueryTextSubmit(string query);
        }

        private IOnQueryTextListener _listener;

        public SearchView(Context context) : base(context) { }
        public SearchView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public string QueryHint { get; set; }
        public string Query { get; private set; } = "";
        public bool IconifiedByDefault { get; private set; } = true;

        public void SetOnQueryTextListener(IOnQueryTextListener listener) => _listener = listener;
        public void SetIconifiedByDefault(bool iconified) => IconifiedByDefault = iconified;

        /// <summary>Sets the query text (reported as a change) and submits it when asked.</summary>
        public void SetQuery(string query, bool submit)
        {
            Query = query ?? "";
            _listener?.OnQueryTextChange(Query);
            if (submit) _listener?.OnQueryTextSubmit(Query);
        }
    }
}

namespace AndroidX.AppCompat.Content.Res
{
    public static class AppCompatResources
    {
        public static Drawable GetDrawable(Context context, int resId) => context.Resources.GetDrawable(resId);
    }
}

namespace AndroidX.Core.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        /// <summary>Granted once the app has asked for it (the host grants every request), else denied.</summary>
        public static Permission CheckSelfPermission(Context context, string permission) => Host.IsGranted(permission) ? Permission.Granted : Permission.Denied;

        public static int GetColor(Context context, int id) => context.Resources.GetColor(id);

        public static Drawable GetDrawable(Context context, int id) => context.Resources.GetDrawable(id);

        /// <summary>
        /// Gives one entry only; Android gives one for each shared storage volume, the primary
        /// first.
        /// </summary>
        public static Java.IO.File[] GetExternalFilesDirs(Context context, string type) => new[] { context.GetExternalFilesDir(type) };

        /// <summary>
        /// No deadline is kept; on Android 8 and later a service started this way must call
        /// StartForeground soon or the app is stopped.
        /// </summary>
        public static void StartForegroundService(Context context, Intent intent) => context.StartService(intent);
    }

    /// <summary>
    /// GetUriForFile maps any file under /root here; AndroidX's provider maps only the paths named
    /// in its XML and throws for any other file.
    /// </summary>
    public class FileProvider : Java.Lang.Object
    {
        /// <summary>A content uri for the file that the host's content resolver opens again.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
            => Android.Net.Uri.Parse("content://" + authority + "/root" + file.AbsolutePath);
    }
}

namespace AndroidX.Core.Content.Resources
{
    public static class ResourcesCompat
    {
        /// <summary>
        /// The theme is ignored here; AndroidX uses it to resolve theme attributes in color state
        /// lists.
        /// </summary>
        public static int GetColor(Android.Content.Res.Resources res, int id, Android.Content.Res.Resources.Theme theme) => res.GetColor(id);
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat : AndroidX.Core.Content.ContextCompat
    {
        /// <summary>The host answers every request: granted (the result comes to the activity afterwards).</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Host.RequestPermissions(activity, permissions, requestCode);

        /// <summary>False: the person has not refused before (the host never refuses).</summary>
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;
    }
}

namespace AndroidX.Core.Graphics.Drawable
{
    public static class DrawableCompat
    {
        public static void SetTint(Android.Graphics.Drawables.Drawable drawable, int tint) => drawable.SetColorFilter(new Color(tint), PorterDuff.Mode.SrcIn);
    }
}

namespace Google.Android.Material.FloatingActionButton
{
    public class FloatingActionButton : ImageButton
    {
        public FloatingActionButton(Context context) : base(context) { }
        public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public FloatingActionButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public ColorStateList BackgroundTintList { get; set; }

        protected override void OnDraw(Canvas canvas)
        {
            float r = Math.Min(Width, Height) / 2f;
            canvas.DrawCircle(Width / 2f, Height / 2f, r, new Paint { Color = new Color(BackgroundTintList?.DefaultColor ?? Color.DeepSkyBlue.ToArgb()), AntiAlias = true });
            base.OnDraw(canvas);
        }
    }
}

namespace Google.Android.Material.Snackbar
{
    public class Snackbar : Java.Lang.Object
    {
        public const int LengthIndefinite = -2;
        public const int LengthShort = -1;
        public const int LengthLong = 0;

        private readonly string _text;

        private Snackbar(string text) { _text = text; }

        /// <summary>
        /// The view and duration are dropped here; Material's Make finds a parent layout from the
        /// view, throwing if there is none, and the bar hides after the duration.
        /// </summary>
        public static Snackbar Make(View view, string text, int duration) => new Snackbar(text);
        public static Snackbar Make(View view, int resId, int duration) => new Snackbar(view.Context.GetString(resId));

        public void Show()
        {
            lock (Host.Toasts) Host.Toasts.Add(_text);
            Host.Print("[snackbar] " + _text);
        }
    }
}

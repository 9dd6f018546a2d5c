// Stand-in for Android.App.Activity, Service and the manifest attributes (Mono.Android): an activity is made by
// the host when an intent names its class and then driven through its lifecycle (create, start, resume, pause,
// stop, destroy, results of activities started for a result); its window holds the content view inflated from
// the app's layout XML under an action bar; its options menu is inflated from menu XML. A service is made on
// StartService and gets OnStartCommand per intent; its foreground notification is kept on the host. Also the
// Context side of this: GetSystemService, StartActivity, StartService/StopService, ApplicationInfo, ComponentName.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.Content.PM
{
    public class ApplicationInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
    }
}

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Theme { get; set; }
        public bool HardwareAccelerated { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public class SearchManager : Java.Lang.Object
    {
    }

    public class Activity : ContextWrapper
    {
        private Intent _intent;
        private MenuInflater _menuInflater;

        internal Activity Caller { get; private set; }
        internal int RequestCode { get; private set; } = -1;
        internal Result ResultCode { get; private set; } = Result.Canceled;
        internal Intent ResultData { get; private set; }
        internal Menu OptionsMenu { get; private set; }
        internal ActionMode CurrentActionMode { get; set; }
        internal bool Resumed { get; private set; }

        public Activity() { }

        internal void Attach(Context application, Intent intent, Activity caller, int requestCode)
        {
            AttachBaseContext(application);
            _intent = intent;
            Caller = caller;
            RequestCode = requestCode;
            Window = new Window(this, true);
        }

        public Intent Intent { get => _intent; set => _intent = value; }
        public Window Window { get; private set; }
        public bool IsFinishing { get; private set; }
        /// <summary>
        /// Always false, since nothing here recreates an activity for a configuration change; on
        /// Android it is true while an activity is destroyed to be rebuilt, as on rotation.
        /// </summary>
        public bool IsChangingConfigurations => false;
        public virtual LayoutInflater LayoutInflater => LayoutInflater.FromContext(this);
        public virtual MenuInflater MenuInflater => _menuInflater ??= new MenuInflater(this);

        // ------------------------------------------------------------ lifecycle (called by the host)

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        internal void PerformCreate(Bundle state) => OnCreate(state);
        internal void PerformStart() => OnStart();
        internal void PerformRestart() => OnRestart();
        internal void PerformStop()
        {
            // The state is saved after OnStop whatever SdkInt is set; Android uses that order for
            // apps targeting API 28 and up, and saves before OnStop for lower targets.
            OnStop();
            // Android keeps the state of an activity that goes to the background (not of one that finishes)
            if (!IsFinishing) OnSaveInstanceState(new Bundle());
        }

        internal void PerformResume()
        {
            OnResume();
            Resumed = true;
            if (OptionsMenu == null && !IsFinishing) CreateOptionsMenu();
        }

        internal void PerformPause()
        {
            if (!Resumed) return;
            Resumed = false;
            OnPause();
        }

        internal void PerformDestroy()
        {
            Host.activities.Remove(this);
            foreach (Dialog d in Host.dialogs.Where(d => d.Context == this).ToList()) d.Dismiss();
            OnDestroy();
        }

        internal void NewIntent(Intent intent)
        {
            OnNewIntent(intent);
        }

        internal void ActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        internal void Finishing() => IsFinishing = true;

        // ------------------------------------------------------------ options menu

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnBackPressed() => Finish();
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        private void CreateOptionsMenu()
        {
            var menu = new Menu(this);
            if (OnCreateOptionsMenu(menu))
            {
                OptionsMenu = menu;
                OnPrepareOptionsMenu(menu);
            }
            else
            {
                OptionsMenu = new Menu(this);
            }
        }

        /// <summary>The menu is made again on the UI thread's next turn (or when the activity comes to the front).</summary>
        public virtual void InvalidateOptionsMenu()
        {
            OptionsMenu = null;
            Host.Post(() =>
            {
                if (Resumed && OptionsMenu == null) CreateOptionsMenu();
            });
        }

        /// <summary>Opens the overflow menu and taps the item (as a person does).</summary>
        internal void PerformMenuItem(int id)
        {
            if (OptionsMenu == null) CreateOptionsMenu();
            if (!OnPrepareOptionsMenu(OptionsMenu)) throw new InvalidOperationException("the menu is not shown now");
            IMenuItem item = OptionsMenu.FindItem(id);
            if (item == null || !item.IsVisible) throw new InvalidOperationException("the menu has no item " + Android.Content.Res.ResourceTable.NameOf(id));
            MenuVisibilityChanged(true);
            OnOptionsItemSelected(item);
            MenuVisibilityChanged(false);
        }

        internal virtual void MenuVisibilityChanged(bool visible) { }

        public ActionMode StartActionMode(ActionMode.ICallback callback)
        {
            CurrentActionMode?.Finish();
            var mode = new ActionMode(this, callback);
            if (!callback.OnCreateActionMode(mode, mode.Menu)) return null;
            callback.OnPrepareActionMode(mode, mode.Menu);
            CurrentActionMode = mode;
            return mode;
        }

        // ------------------------------------------------------------ content

        public void SetContentView(int layoutResID) => Window.SetContentView(LayoutInflater.Inflate(layoutResID, null));
        public void SetContentView(View view) => Window.SetContentView(view);
        public View FindViewById(int id) => Window.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)Window.FindViewById(id);
        /// <summary>
        /// A plain property here; on Android setting the title also shows it in the action bar.
        /// </summary>
        public string Title { get; set; }

        public void RunOnUiThread(Action action)
        {
            if (Host.IsUiThread) action();
            else Host.Post(action);
        }

        // ------------------------------------------------------------ other activities, results

        /// <summary>As on Android, the new activity starts after the current work of the UI thread.</summary>
        public override void StartActivity(Intent intent) => Host.Post(() => Host.StartActivity(this, intent, -1));

        public virtual void StartActivityForResult(Intent intent, int requestCode) => Host.Post(() => Host.StartActivity(this, intent, requestCode));

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            Host.Post(() => Host.FinishActivity(this));
        }

        public override object GetSystemService(string name)
        {
            switch (name)
            {
                case LayoutInflaterService: return LayoutInflater;
                case SearchService: return new SearchManager();
                default: return base.GetSystemService(name);
            }
        }
    }

    public abstract class Service : ContextWrapper
    {
        internal int StartId;
        internal readonly List<int> NotificationIds = new List<int>();

        internal void Attach(Context application) => AttachBaseContext(application);

        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);

        public void StartForeground(int id, Notification notification)
        {
            NotificationIds.Add(id);
            Host.Notifications[id] = notification;
            Host.Print("[notification] " + notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (!removeNotification) return;
            foreach (int id in NotificationIds) Host.Notifications.Remove(id);
            NotificationIds.Clear();
        }

        public void StopSelf() => Host.StopService(new Intent(this, GetType()));
    }
}

namespace Android.Content
{
    public partial class Context
    {
        /// <summary>The system's services: layout inflater, notification manager, search manager.</summary>
        public virtual object GetSystemService(string name)
        {
            switch (name)
            {
                case LayoutInflaterService: return Android.Views.LayoutInflater.FromContext(this);
                case NotificationService: return Android.App.NotificationManager.Instance;
                case SearchService: return new Android.App.SearchManager();
                // Any other name gives null here, including services such as the clipboard or
                // alarm manager that Android's context provides.
                default: return null;
            }
        }

        /// <summary>Starts an activity of this app, or prints an intent meant for another app.</summary>
        public virtual void StartActivity(Intent intent) => Android.App.Host.Post(() => Android.App.Host.StartActivity(null, intent, -1));

        public virtual ComponentName StartService(Intent intent)
        {
            Android.App.Host.StartService(this, intent);
            return intent.Component == null ? null : new ComponentName(PackageName, intent.Component.FullName);
        }

        public virtual bool StopService(Intent intent) => Android.App.Host.StopService(intent);

        /// <summary>
        /// A new object holding only the package name; Android's ApplicationInfo also carries the
        /// data folder, target SDK and flags, which this class lacks.
        /// </summary>
        public Android.Content.PM.ApplicationInfo ApplicationInfo => new Android.Content.PM.ApplicationInfo { PackageName = PackageName };
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string package, string className) { PackageName = package; ClassName = className; }
        public string PackageName { get; }
        public string ClassName { get; }
    }

    public partial class ContextWrapper
    {
        /// <summary>
        /// Replaces any base set before; Android's ContextWrapper throws when a base context is
        /// already set.
        /// </summary>
        protected virtual void AttachBaseContext(Context baseContext) => BaseContext = baseContext;
    }
}

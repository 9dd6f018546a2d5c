// Stand-in for the Android system side that a person and the OS play: the one UI thread (main looper), the
// activity stack with its lifecycle calls, shown dialogs, toasts, the options/action-mode menus, running
// services and their notifications, permission answers (always granted), and intents for other apps (printed,
// not started). examples/Start and the tests drive the app through this class as a person would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public static class Host
    {
        internal static readonly List<Activity> activities = new List<Activity>();
        internal static readonly List<Dialog> dialogs = new List<Dialog>();
        internal static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        internal static readonly HashSet<string> granted = new HashSet<string>();

        /// <summary>Everything shown by Toast or Snackbar, oldest first.</summary>
        public static readonly List<string> Toasts = new List<string>();
        /// <summary>Intents for other apps (browser, share, viewer, settings): printed and kept, not started.</summary>
        public static readonly List<Intent> ExternalIntents = new List<Intent>();
        /// <summary>StartActivityForResult requests for other apps (e.g. the document picker) waiting for an answer.</summary>
        public static readonly List<(Activity Caller, Intent Intent, int RequestCode)> PendingRequests = new List<(Activity, Intent, int)>();
        /// <summary>Exceptions that escaped to the UI thread (on a phone: the app would crash).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        /// <summary>Notifications posted by running services (StartForeground), by id.</summary>
        public static readonly Dictionary<int, Notification> Notifications = new Dictionary<int, Notification>();

        public static TextWriter Out { get; set; } = Console.Out;

        // ---------------------------------------------------------------- the UI thread

        public static bool IsUiThread => Looper.MainLooper.IsCurrentThread;

        internal static void Crash(Exception e)
        {
            lock (Errors) Errors.Add(e);
            Console.Error.WriteLine("FATAL EXCEPTION: main\n" + e);
        }

        /// <summary>Queues work for the UI thread; an exception that escapes it is kept in Errors.</summary>
        public static void Post(Action action)
        {
            Interlocked.Increment(ref pending);
            Handler.Main.Post(() =>
            {
                try { action(); }
                catch (Exception e) { Crash(e); }
                finally { Interlocked.Decrement(ref pending); }
            });
        }

        private static int pending;

        /// <summary>Runs work on the UI thread and waits for it; its exception is thrown here.</summary>
        public static void Run(Action action) => Handler.Main.RunAndWait(action);

        public static T Run<T>(Func<T> func)
        {
            T result = default(T);
            Run(() => { result = func(); });
            return result;
        }

        /// <summary>Lets the UI thread finish its queue, gives other threads quietMs to post more, then lays out the
        /// screen as a frame does (a view that gets a new size hears of it) and finishes the queue again.</summary>
        public static void Idle(int quietMs = 150)
        {
            var end = DateTime.UtcNow.AddSeconds(5);
            do
            {
                do Run(() => { });
                while (Volatile.Read(ref pending) > 0 && DateTime.UtcNow < end);
                Thread.Sleep(quietMs);
                Run(() => Screen.Layout(CurrentActivityOnUi, dialogs.ToList()));
            }
            while (Volatile.Read(ref pending) > 0 && DateTime.UtcNow < end);
        }

        public static void Wait(int ms)
        {
            Thread.Sleep(ms);
            Idle();
        }

        /// <summary>What Android says when a dialog or toast is made on a thread without a looper.</summary>
        internal static void CheckUiThread()
        {
            if (!IsUiThread)
                throw new Java.Lang.Exception("Can't create handler inside thread " + Thread.CurrentThread.ManagedThreadId + " that has not called Looper.prepare()");
        }

        internal static bool IsGranted(string permission)
        {
            lock (granted) return granted.Contains(permission);
        }

        internal static void Print(string line)
        {
            lock (Out) Out.WriteLine(line);
        }

        /// <summary>Ends the app as the system does when its process goes: closes dialogs, destroys the activities
        /// (top first) and stops the services; forgets toasts, intents, requests, errors and granted permissions.</summary>
        public static void Reset()
        {
            Idle();
            Run(() =>
            {
                foreach (Dialog d in Enumerable.Reverse(dialogs.ToList())) d.Dismiss();
                foreach (Activity a in Enumerable.Reverse(activities.ToList()))
                {
                    a.CurrentActionMode?.Finish();
                    a.Finishing();
                    a.PerformPause();
                    a.PerformStop();
                    a.PerformDestroy();
                }
                foreach (Type type in services.Keys.ToList()) StopService(new Intent(Application.Context, type));
            });
            Idle();
            lock (Toasts) Toasts.Clear();
            lock (Errors) Errors.Clear();
            lock (granted) granted.Clear();
            ExternalIntents.Clear();
            PendingRequests.Clear();
            Notifications.Clear();
        }

        // ---------------------------------------------------------------- activities

        public static Activity CurrentActivity => Run(() => activities.LastOrDefault(a => !a.IsFinishing));

        public static IReadOnlyList<Activity> Activities => Run(() => activities.ToList());

        /// <summary>Starts the app at an activity, as the launcher (or another app's "open with") does.</summary>
        public static Activity Start(Type activityType, Intent intent = null)
        {
            intent = intent ?? new Intent(Application.Context, activityType);
            intent.Component = activityType;
            Run(() => StartActivity(null, intent, -1));
            Idle();
            return CurrentActivity;
        }

        internal static void StartActivity(Activity caller, Intent intent, int requestCode)
        {
            Type type = intent.Component;
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
            {
                if (requestCode >= 0 && caller != null)
                {
                    PendingRequests.Add((caller, intent, requestCode));
                    Print("[request " + requestCode + "] " + Describe(intent) + " (waiting for an answer)");
                }
                else
                {
                    ExternalIntents.Add(intent);
                    Print("[intent for another app] " + Describe(intent));
                }
                return;
            }

            Activity previous = activities.LastOrDefault(a => !a.IsFinishing);
            var attribute = (ActivityAttribute)Attribute.GetCustomAttribute(type, typeof(ActivityAttribute));
            Activity existing = activities.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
            if (existing != null && (attribute?.LaunchMode == LaunchMode.SingleTask || (intent.Flags & ActivityFlags.ReorderToFront) != 0))
            {
                if (existing == previous) { existing.NewIntent(intent); return; }
                previous?.PerformPause();
                foreach (Activity above in activities.Skip(activities.IndexOf(existing) + 1).ToList())
                {
                    above.Finishing();
                    above.PerformPause();
                    above.PerformStop();
                    above.PerformDestroy();
                }
                existing.NewIntent(intent);
                existing.PerformRestart();
                existing.PerformStart();
                existing.PerformResume();
                return;
            }

            var activity = (Activity)Activator.CreateInstance(type);
            activity.Attach(Application.Context, intent, caller, requestCode);
            previous?.PerformPause();
            activities.Add(activity);
            Print("[activity] " + type.Name + " starts");
            activity.PerformCreate(null);
            if (activity.IsFinishing)
            {
                FinishActivity(activity);
                previous?.PerformResume();
                return;
            }
            activity.PerformStart();
            activity.PerformResume();
            previous?.PerformStop();
        }

        internal static void FinishActivity(Activity activity)
        {
            if (!activities.Contains(activity)) return;
            bool wasTop = activities.LastOrDefault(a => !a.IsFinishing || a == activity) == activity;
            activity.PerformPause();
            if (wasTop)
            {
                Activity below = activities.Take(activities.IndexOf(activity)).LastOrDefault(a => !a.IsFinishing);
                if (below != null)
                {
                    if (activity.Caller == below && activity.RequestCode >= 0)
                        below.ActivityResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
                    below.PerformRestart();
                    below.PerformStart();
                    below.PerformResume();
                }
            }
            activity.PerformStop();
            activity.PerformDestroy();
            Print("[activity] " + activity.GetType().Name + " finished" + (CurrentActivityOnUi == null ? "; the app has no screen left" : ""));
        }

        private static Activity CurrentActivityOnUi => activities.LastOrDefault(a => !a.IsFinishing);

        internal static string Describe(Intent intent)
        {
            var parts = new List<string>();
            if (intent.Action != null) parts.Add(intent.Action);
            if (intent.Data != null) parts.Add(intent.Data.ToString());
            if (intent.Type != null) parts.Add(intent.Type);
            if (intent.Component != null) parts.Add(intent.Component.Name);
            foreach (var extra in intent.Extras) parts.Add(extra.Key + "=" + (extra.Value is Array a ? string.Join(",", a.Cast<object>()) : extra.Value));
            return string.Join(" ", parts);
        }

        /// <summary>Answers the oldest pending request for another app (e.g. ACTION_OPEN_DOCUMENT) with files, or cancels it.</summary>
        public static void AnswerRequest(params string[] files)
        {
            Run(() =>
            {
                if (PendingRequests.Count == 0) throw new InvalidOperationException("no request is waiting for an answer");
                var request = PendingRequests[0];
                PendingRequests.RemoveAt(0);
                if (files == null || files.Length == 0)
                {
                    request.Caller.ActivityResult(request.RequestCode, Result.Canceled, null);
                    return;
                }
                var data = new Intent();
                var uris = files.Select(f => Android.Net.Uri.FromFile(new Java.IO.File(Path.GetFullPath(f)))).ToArray();
                data.Data = uris[0];
                data.ClipData = new ClipData("files", new[] { "*/*" }, uris);
                request.Caller.ActivityResult(request.RequestCode, Result.Ok, data);
            });
            Idle();
        }

        // ---------------------------------------------------------------- permissions

        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Print("[permission] " + string.Join(", ", permissions) + ": granted");
            lock (granted) foreach (string p in permissions) granted.Add(p);
            Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray()));
        }

        // ---------------------------------------------------------------- services

        internal static void StartService(Context context, Intent intent)
        {
            Type type = intent.Component;
            if (type == null || !typeof(Service).IsAssignableFrom(type))
            {
                Print("[service intent for another app] " + Describe(intent));
                return;
            }
            if (!services.TryGetValue(type, out Service service))
            {
                service = (Service)Activator.CreateInstance(type);
                service.Attach(Application.Context);
                services[type] = service;
                Print("[service] " + type.Name + " starts");
                service.OnCreate();
            }
            service.OnStartCommand(intent, 0, ++service.StartId);
        }

        internal static bool StopService(Intent intent)
        {
            Type type = intent.Component;
            if (type == null || !services.TryGetValue(type, out Service service)) return false;
            services.Remove(type);
            foreach (var id in service.NotificationIds) Notifications.Remove(id);
            Print("[service] " + type.Name + " stops");
            service.OnDestroy();
            return true;
        }

        public static IReadOnlyList<Service> Services => Run(() => services.Values.ToList());

        /// <summary>Presses an action (e.g. "Pause") of a notification shown by a running service.</summary>
        public static void PressNotificationAction(string title)
        {
            Run(() =>
            {
                var action = Notifications.Values.SelectMany(n => n.Actions).FirstOrDefault(a => string.Equals(a.Title, title, StringComparison.OrdinalIgnoreCase));
                if (action.Intent == null) throw new InvalidOperationException("no notification shows an action " + title);
                action.Intent.Send();
            });
            Idle();
        }

        // ---------------------------------------------------------------- dialogs

        public static Dialog TopDialog => Run(() => dialogs.LastOrDefault());

        public static IReadOnlyList<Dialog> Dialogs => Run(() => dialogs.ToList());

        /// <summary>Presses a button of the top dialog: "positive", "negative" or "neutral".</summary>
        public static void PressDialogButton(string which)
        {
            Run(() =>
            {
                var dialog = dialogs.LastOrDefault() as AlertDialog ?? throw new InvalidOperationException("no alert dialog is shown");
                if (!Enum.TryParse(which, true, out DialogButtonType button)) throw new ArgumentException("button is positive, negative or neutral");
                dialog.PressButton((int)button);
            });
            Idle();
        }

        /// <summary>Taps item number position of the top dialog's list (SetItems / SetSingleChoiceItems).</summary>
        public static void ChooseDialogItem(int position)
        {
            Run(() => (dialogs.LastOrDefault() as AlertDialog ?? throw new InvalidOperationException("no alert dialog is shown")).ChooseItem(position));
            Idle();
        }

        // ---------------------------------------------------------------- what a person does

        /// <summary>The view tree a person sees on top: the top dialog's, else the current activity's window.</summary>
        private static IEnumerable<View> Roots()
        {
            // A dialog is modal: while one is shown, only it can be touched.
            Dialog top = dialogs.LastOrDefault();
            if (top != null) yield return top.ContentView;
            else if (CurrentActivityOnUi?.Window?.DecorView != null) yield return CurrentActivityOnUi.Window.DecorView;
        }

        /// <summary>The visible view with the given id name (e.g. "fab_play_pause"), top dialog first.</summary>
        public static View FindView(string idName)
        {
            int id = ResourceTable.IdOf("id", idName);
            return Run(() => Roots().Select(r => FindVisible(r, id)).FirstOrDefault(v => v != null)) ?? throw new InvalidOperationException("no visible view " + idName);
        }

        private static View FindVisible(View view, int id)
        {
            if (view == null || view.Visibility != ViewStates.Visible) return null;
            if (view.Id == id) return view;
            if (view is ViewGroup group)
                for (int i = 0; i < group.ChildCount; i++)
                {
                    View found = FindVisible(group.GetChildAt(i), id);
                    if (found != null) return found;
                }
            return null;
        }

        /// <summary>Taps a view at a point (pixels from its top left; by default its centre).</summary>
        public static void Tap(string idName, float? x = null, float? y = null) => Press(idName, x, y, false);

        /// <summary>Holds a finger on a view at a point until it long-clicks, then lifts it.</summary>
        public static void LongPress(string idName, float? x = null, float? y = null) => Press(idName, x, y, true);

        private static void Press(string idName, float? x, float? y, bool hold)
        {
            View view = FindView(idName);
            Run(() =>
            {
                float[] at = { x ?? view.Width / 2f, y ?? view.Height / 2f };
                Touch(view, MotionEventActions.Down, at);
                if (hold) view.PerformLongClick();
                Touch(view, MotionEventActions.Up, at);
            });
            Idle();
        }

        /// <summary>One finger down at (x1, y1), moved to (x2, y2) and lifted.</summary>
        public static void Drag(string idName, float x1, float y1, float x2, float y2) =>
            Stroke(idName, (view, t) => new[] { x1 + (x2 - x1) * t, y1 + (y2 - y1) * t });

        /// <summary>Two fingers on a level through the view's centre moved apart (factor above 1) or together until
        /// their distance has changed by factor.</summary>
        public static void Pinch(string idName, float factor) =>
            Stroke(idName, (view, t) =>
            {
                float half = view.Width / 8f * (1 + (factor - 1) * t);
                return new[] { view.Width / 2f - half, view.Height / 2f, view.Width / 2f + half, view.Height / 2f };
            });

        /// <summary>Fingers put down at pointers(0) (x, y pairs), moved to pointers(1) in five steps a frame apart and
        /// lifted; as Android reports it, the first finger goes down first and up last.</summary>
        private static void Stroke(string idName, Func<View, float, float[]> pointers)
        {
            View view = FindView(idName);
            Func<float, float[]> at = t => pointers(view, t);
            bool two = at(0).Length > 2;
            Run(() =>
            {
                Touch(view, MotionEventActions.Down, at(0).Take(2).ToArray());
                if (two) Touch(view, MotionEventActions.PointerDown, at(0));
            });
            for (int step = 1; step <= 5; step++)
            {
                Thread.Sleep(16);
                float t = step / 5f;
                Run(() => Touch(view, MotionEventActions.Move, at(t)));
            }
            Run(() =>
            {
                if (two) Touch(view, MotionEventActions.PointerUp, at(1));
                Touch(view, MotionEventActions.Up, at(1).Take(2).ToArray());
            });
            Idle();
        }

        private static void Touch(View view, MotionEventActions action, params float[] pointers) =>
            view.DispatchTouchEvent(new MotionEvent(action, pointers));

        /// <summary>Sets a view's value as a person would: text, number picker value, seek bar progress, check box.</summary>
        public static void SetValue(string idName, string value)
        {
            View view = FindView(idName);
            Run(() =>
            {
                switch (view)
                {
                    case CompoundButton b: if (b.Checked != bool.Parse(value)) b.PerformClick(); break;
                    case NumberPicker p: p.SetValueByUser(int.Parse(value)); break;
                    case SeekBar s: s.SetProgressByUser(int.Parse(value)); break;
                    case TextView t: t.Text = value; break;
                    default: throw new InvalidOperationException(idName + " takes no value");
                }
            });
            Idle();
        }

        /// <summary>Clicks row position of a list or grid (scrolling it into view first).</summary>
        public static void ClickRow(string idName, int position)
        {
            var list = FindView(idName) as AbsListView ?? throw new InvalidOperationException(idName + " is no list");
            Run(() => list.PerformItemClickByUser(position));
            Idle();
        }

        /// <summary>Long-presses row position (starts the multi-choice action mode where the list has one).</summary>
        public static void LongPressRow(string idName, int position)
        {
            var list = FindView(idName) as AbsListView ?? throw new InvalidOperationException(idName + " is no list");
            Run(() => list.PerformItemLongClickByUser(position));
            Idle();
        }

        /// <summary>Taps a child of an expandable list (group, child).</summary>
        public static void ClickChild(string idName, int group, int child)
        {
            var list = FindView(idName) as ExpandableListView ?? throw new InvalidOperationException(idName + " is no expandable list");
            Run(() => list.PerformChildClickByUser(group, child));
            Idle();
        }

        /// <summary>Chooses an item of the action-mode menu when one is active, else of the options menu.</summary>
        public static void ChooseMenuItem(string idName)
        {
            int id = ResourceTable.IdOf("id", idName);
            Run(() =>
            {
                Activity activity = CurrentActivityOnUi ?? throw new InvalidOperationException("no activity");
                if (dialogs.Count > 0) throw new InvalidOperationException("a dialog is shown: its buttons come first");
                if (activity.CurrentActionMode != null)
                {
                    activity.CurrentActionMode.PerformItem(id);
                    return;
                }
                activity.PerformMenuItem(id);
            });
            Idle();
        }

        /// <summary>Types a query into the action bar's search view and submits it.</summary>
        public static void Search(string query)
        {
            Run(() =>
            {
                Activity activity = CurrentActivityOnUi ?? throw new InvalidOperationException("no activity");
                var search = activity.OptionsMenu?.Items.Select(i => i.ActionView).OfType<AndroidX.AppCompat.Widget.SearchView>().FirstOrDefault()
                    ?? throw new InvalidOperationException("the screen has no search view");
                search.SetQuery(query, true);
            });
            Idle();
        }

        /// <summary>The back key: closes the top dialog, else the action mode, else tells the activity.</summary>
        public static void Back()
        {
            Run(() =>
            {
                Dialog top = dialogs.LastOrDefault();
                if (top != null)
                {
                    if (top.Cancelable) top.Cancel();
                    return;
                }
                Activity activity = CurrentActivityOnUi ?? throw new InvalidOperationException("no activity");
                if (activity.CurrentActionMode != null) activity.CurrentActionMode.Finish();
                else activity.OnBackPressed();
            });
            Idle();
        }

        /// <summary>Sends a broadcast to the receivers registered with the app's contexts.</summary>
        public static void SendBroadcast(Intent intent)
        {
            Run(() => Application.Context.SendBroadcast(intent));
            Idle();
        }

        // ---------------------------------------------------------------- what a person sees

        /// <summary>The texts of the visible text views of the top dialog, or of the window when no dialog is shown.</summary>
        public static List<string> VisibleTexts()
        {
            return Run(() =>
            {
                var texts = new List<string>();
                foreach (View root in Roots()) Collect(root, texts);
                return texts;
            });
        }

        private static IEnumerable<View> Visible(View view)
        {
            if (view == null || view.Visibility != ViewStates.Visible) yield break;
            yield return view;
            if (view is ViewGroup group)
                foreach (View child in group.Children().SelectMany(Visible)) yield return child;
        }

        private static void Collect(View view, List<string> texts)
        {
            if (view == null || view.Visibility != ViewStates.Visible) return;
            if (view is TextView t && !string.IsNullOrEmpty(t.Text)) texts.Add(t.Text);
            if (view is ViewGroup group)
                for (int i = 0; i < group.ChildCount; i++) Collect(group.GetChildAt(i), texts);
        }

        /// <summary>What the screen shows: activity, dialogs (title, message, items, buttons), menu, visible texts.</summary>
        public static string Describe()
        {
            return Run(() =>
            {
                var lines = new List<string>();
                Activity a = CurrentActivityOnUi;
                lines.Add("activity: " + (a == null ? "(none)" : a.GetType().Name + (a.CurrentActionMode != null ? " (selection mode)" : "")));
                foreach (Dialog d in dialogs)
                {
                    lines.Add("dialog: " + d.Title);
                    if (!string.IsNullOrEmpty(d.Message)) lines.Add("  message: " + d.Message.Replace("\n", "\n           "));
                    if (d is AlertDialog ad)
                    {
                        for (int i = 0; i < ad.Items.Length; i++) lines.Add("  item " + i + ": " + ad.Items[i] + (ad.CheckedItem == i ? " (chosen)" : ""));
                        foreach (var b in ad.Buttons) lines.Add("  button " + b.Key + ": " + b.Value);
                    }
                }
                Menu menu = a?.CurrentActionMode?.Menu ?? a?.OptionsMenu;
                if (menu != null && dialogs.Count == 0)
                    lines.Add("menu: " + string.Join(", ", menu.Items.Where(i => i.IsVisible).Select(i => ResourceTable.NameOf(i.ItemId)?.Substring(3) + (i.IsChecked ? " (on)" : ""))));
                lines.Add("texts: " + string.Join(" | ", VisibleTexts().Select(t => t.Replace("\n", " "))));
                foreach (AbsListView list in Roots().SelectMany(Visible).OfType<AbsListView>().Where(l => l.CheckedItemCount > 0))
                    lines.Add("checked rows of " + (ResourceTable.NameOf(list.Id)?.Substring(3) ?? "list") + ": " + string.Join(", ", Enumerable.Range(0, list.Count).Where(list.IsItemChecked)));
                return string.Join(System.Environment.NewLine, lines);
            });
        }

        /// <summary>Draws the current activity's window with its dialogs on top into a PNG file.</summary>
        public static void SaveScreen(string pngPath)
        {
            Run(() => Screen.Save(CurrentActivityOnUi, dialogs.ToList(), pngPath));
        }
    }
}

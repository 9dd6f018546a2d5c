// Stand-in for Android.App's notifications and pending intents (Mono.Android) and AndroidX.Core.App's
// NotificationCompat: a notification is its title, text and actions; the host keeps the ones that running services
// show and a person can press an action, which sends its pending intent (starts the activity or the service).
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;

namespace Android.App
{
    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

    public enum NotificationVisibility { Secret = -1, Private = 0, Public = 1 }

    [System.Flags]
    public enum PendingIntentFlags { OneShot = 0x40000000, NoCreate = 0x20000000, CancelCurrent = 0x10000000, UpdateCurrent = 0x8000000, Immutable = 0x4000000 }

    public class Notification : Java.Lang.Object
    {
        internal string Title;
        internal string Text;
        internal PendingIntent ContentIntent;
        internal readonly List<(string Title, PendingIntent Intent)> Actions = new List<(string, PendingIntent)>();

        public override string ToString() => Title + (string.IsNullOrEmpty(Text) ? "" : " - " + Text) + (Actions.Count == 0 ? "" : " [" + string.Join("] [", Actions.Select(a => a.Title)) + "]");
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        /// <summary>
        /// Both arguments are ignored in this stub. On Android, they set the channel's sound and
        /// its audio attributes.
        /// </summary>
        public void SetSound(Android.Net.Uri sound, Java.Lang.Object audioAttributes) { }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();
        private readonly Dictionary<string, NotificationChannel> _channels = new Dictionary<string, NotificationChannel>();

        public void CreateNotificationChannel(NotificationChannel channel) => _channels[channel.Id] = channel;
        public void DeleteNotificationChannel(string channelId) => _channels.Remove(channelId);
    }

    public class PendingIntent : Java.Lang.Object
    {
        private readonly Context _context;
        private readonly Intent _intent;
        private readonly bool _service;

        private PendingIntent(Context context, Intent intent, bool service) { _context = context; _intent = intent; _service = service; }

        /// <summary>
        /// The request code and flags are ignored here, so each call makes a new pending intent. On
        /// Android, they decide whether an existing one is reused or updated, or whether NoCreate
        /// gives null.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, false);
        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, true);

        /// <summary>Does what the intent was made for, as the system does when the notification is pressed.</summary>
        public void Send()
        {
            if (_service) _context.StartService(_intent);
            else _context.StartActivity(_intent);
        }
    }
}

namespace AndroidX.Core.App
{
    using Android.App;

    public class NotificationCompat
    {
        public class Action : Java.Lang.Object
        {
            public Action(int icon, string title, PendingIntent intent) { Icon = icon; Title = title; ActionIntent = intent; }
            public int Icon { get; }
            public string Title { get; }
            public PendingIntent ActionIntent { get; }
        }

        public class Builder : Java.Lang.Object
        {
            private readonly Notification _notification = new Notification();

            public Builder(Android.Content.Context context, string channelId) { }

            public Builder SetContentTitle(string title) { _notification.Title = title; return this; }
            public Builder SetContentText(string text) { _notification.Text = text; return this; }
            /// <summary>
            /// The icon, priority and time setters discard their values in this stub. Android's
            /// builder stores them on the notification.
            /// </summary>
            public Builder SetLargeIcon(Bitmap icon) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetPriority(int priority) => this;
            public Builder SetWhen(long when) => this;
            public Builder SetContentIntent(PendingIntent intent) { _notification.ContentIntent = intent; return this; }
            public Builder AddAction(Action action) { _notification.Actions.Add((action.Title, action.ActionIntent)); return this; }
            /// <summary>
            /// Each call returns the same notification object, which later setters still change.
            /// Android's builder makes a new one on each call.
            /// </summary>
            public Notification Build() => _notification;
        }
    }
}

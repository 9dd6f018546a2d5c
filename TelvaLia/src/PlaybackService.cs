/*
 * Runs playback as an Android foreground service whose notification carries Reset, Pause and Play
 * buttons. Starting it with ACTION_START_FOREGROUND_SERVICE and title/composer extras picks up the
 * shared AndroidCore, sets up the notification channel and shows the notification. The buttons
 * send the other actions back through OnStartCommand, which forwards them to the core's reset,
 * stop and start. The static isRunning flag tracks that start until OnDestroy, and bound clients
 * reach the instance through PlaybackServiceBinder.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidCommons.Core;
using static SolnoLor.Common.Logging.Logger;
using Reflection = System.Reflection;
using static SolnoLor.Common.Enums.LogLevel;
using AndroidX.Core.App;
using Android.Graphics;

namespace TelvaLia
{
    [Service(Name = "com.solnolor.PlaybackService")]
    public class PlaybackService : Service
    {
        /// <summary>
        /// Static so other code can check it without a service instance; it is set true when a
        /// foreground start is requested, even if no core is found, and cleared in OnDestroy.
        /// </summary>
        public static bool isRunning;

        PlaybackServiceBinder _binder;

        AndroidCore _core;

        /// <summary>
        /// Channel the playback notification is posted to; channel_id_old is only deleted, never
        /// posted to.
        /// </summary>
        const string channel_id = "ps_playback_service_new";
        const string channel_id_old = "ps_playback_service";
        /// <summary>
        /// The start, reset, pause and play actions are dispatched in OnStartCommand; reset, pause
        /// and play are also what the notification buttons send.
        /// </summary>
        public const string ACTION_START_FOREGROUND_SERVICE = "ACTION_START_FOREGROUND_SERVICE";
        public const string ACTION_STOP_FOREGROUND_SERVICE = "ACTION_STOP_FOREGROUND_SERVICE";
        public const string ACTION_RESET = "ACTION_RESET";
        public const string ACTION_PAUSE = "ACTION_PAUSE";
        public const string ACTION_PLAY = "ACTION_PLAY";

        /// <summary>
        /// Lets a bound client supply the core before any button action arrives;
        /// startForegroundService overwrites it with AndroidCore.Core.
        /// </summary>
        public void SetCore(AndroidCore core)
        {
            _core = core;
        }   

        public override void OnCreate()
        {
            base.OnCreate();

            _binder = new PlaybackServiceBinder(this);

            // On API 26+ the service goes into the foreground right away with a blank notification
            // on its own channel; startForegroundService later posts the real notification under
            // the same id 1, which replaces it.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channelId = "my_channel_01";
                var channelName = "Solnolor Playback Service";
                var channel = new NotificationChannel(channelId, channelName, NotificationImportance.Default);
                ((NotificationManager)GetSystemService(Service.NotificationService)).CreateNotificationChannel(channel);
                var notification = new NotificationCompat.Builder(this, channelId)
                    .SetContentTitle("")
                    .SetContentText("")
                    .Build();

            // Enlist this instance of the service as a foreground service
            StartForeground(1, notification);
            }
        }

        public override void OnDestroy()
        {
            isRunning = false;
            base.OnDestroy();
        }

        /// <summary>
        /// Dispatches actions from starting intents and notification buttons. Null intents are
        /// ignored, and a missing core makes play, pause and reset no-ops. Any exception is logged
        /// instead of thrown, so the return below still runs.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try
            {
                if (intent != null)
                {
                    switch (intent.Action)
                    {
                        case PlaybackService.ACTION_START_FOREGROUND_SERVICE:
                            startForegroundService(intent.GetStringExtra("piece_title"), intent.GetStringExtra("piece_composer"));
                            break;
                        case PlaybackService.ACTION_PLAY:
                            _core?.start();
                            break;
                        case PlaybackService.ACTION_PAUSE:
                            _core?.stop();
                            break;
                        case PlaybackService.ACTION_RESET:
                            _core?.reset();
                            break;
                        default:
                            break;
                    }

                }
            }
            catch (Exception e)
            {
                var method = Reflection.MethodBase.GetCurrentMethod();
                DefaultLogger.logError(Error, $"{method.DeclaringType.Name}: {method.Name}", e);
            }

#pragma warning disable CS0612 // Typ oder Element ist veraltet
            // The restart behaviour after the process is killed is left to the base Service
            // implementation.
            return base.OnStartCommand(intent, flags, startId);
#pragma warning restore CS0612 // Typ oder Element ist veraltet
        }

        public override IBinder OnBind(Intent intent)
        {
            return _binder;
        }

        /// <summary>
        /// Needs AndroidCore.Core to be set: without it the method returns before building a
        /// notification, yet isRunning is already true.
        /// </summary>
        void startForegroundService(string title, string composer)
        {
            isRunning = true;

            _core = AndroidCore.Core;

            if (_core == null)
                return;        

            var intent = new Intent(this, typeof(SheetViewer));
            intent.SetAction(Intent.ActionMain);
            intent.AddCategory(Intent.CategoryLauncher);
            // ReorderToFront brings an existing SheetViewer instance forward instead of starting
            // another one when the notification is tapped.
            intent.SetFlags(ActivityFlags.ReorderToFront);
            var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.Immutable);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
 
            if (notificationManager != null)
            {
	            // A failing delete is logged as a warning and does not stop the new channel from
	            // being created.
	            try
	            {
	                notificationManager.DeleteNotificationChannel(channel_id_old);
	            }
	            catch (Exception e)
	            {
		            var method = Reflection.MethodBase.GetCurrentMethod();
		            DefaultLogger.logError(WARNING, $"{method.DeclaringType.Name}: {method.Name}","deleting previously used notification channel", e);
	            }

                string name = "Solnolor Playback Service";
	            // Low importance plus no sound keeps the notification silent; Private visibility
	            // hides its content on a secure lock screen.
	            NotificationChannel notificationChannel = new NotificationChannel(channel_id, name, NotificationImportance.Low);
	            notificationChannel.SetSound(null, null);
	            notificationChannel.LockscreenVisibility = NotificationVisibility.Private;

	            notificationManager.CreateNotificationChannel(notificationChannel);
            }
            }
            
            var notificationBuilder = new NotificationCompat.Builder(this, channel_id);
            notificationBuilder.SetContentTitle(title);
            notificationBuilder.SetContentText(composer);

            Bitmap largeIcon = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.LaunchImage);

            notificationBuilder.SetLargeIcon(largeIcon);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                notificationBuilder.SetSmallIcon(Resource.Drawable.icon_foreground);
            }
            else
            {
                notificationBuilder.SetSmallIcon(Resource.Drawable.logo_processed);
            }


            // Priority only matters below API 26; from 26 on, the channel's Low importance applies
            // instead.
            notificationBuilder.SetPriority(-1 /* PRIORITY_LOW */);
            notificationBuilder.SetWhen(Java.Lang.JavaSystem.CurrentTimeMillis());
            notificationBuilder.SetContentIntent(pendingIntent);

            Intent resetIntent = new Intent(this, typeof(PlaybackService));
            resetIntent.SetAction(PlaybackService.ACTION_RESET);

            // All three button PendingIntents use request code 0 but differ by action, so the
            // system keeps them apart instead of reusing one.
            PendingIntent resetPendingIntent = PendingIntent.GetService(this, 0, resetIntent, PendingIntentFlags.Immutable);

            NotificationCompat.Action resetAction = new NotificationCompat.Action(
                    0,
                    "Reset",
                    resetPendingIntent
                    );
            
            notificationBuilder.AddAction(resetAction);

            Intent stopIntent = new Intent(this, typeof(PlaybackService));
            stopIntent.SetAction(PlaybackService.ACTION_PAUSE);

            PendingIntent stopPendingIntent = PendingIntent.GetService(this, 0, stopIntent, PendingIntentFlags.Immutable);

            NotificationCompat.Action stopAction = new NotificationCompat.Action(
                    0,
                    "Pause",
                    stopPendingIntent
                    );
            
            notificationBuilder.AddAction(stopAction);

            Intent playIntent = new Intent(this, typeof(PlaybackService));
            playIntent.SetAction(PlaybackService.ACTION_PLAY);
            PendingIntent playPendingIntent = PendingIntent.GetService(this, 0, playIntent, PendingIntentFlags.Immutable);


            NotificationCompat.Action playAction = new NotificationCompat.Action(
                    0,
                    "Play",
                    playPendingIntent
                    );
           
            notificationBuilder.AddAction(playAction);

            // Build the notification
            Notification notification = notificationBuilder.Build();

            StartForeground(1, notification);
        }

        /// <summary>
        /// Returned from OnBind to each bound client; getService hands back the service object
        /// itself, so the client can call methods such as SetCore.
        /// </summary>
        public class PlaybackServiceBinder : Binder
        {
            PlaybackService _service;

            public PlaybackServiceBinder(PlaybackService service)
            {
                _service = service;
            }

            public PlaybackService getService()
            {
                return _service;
            }
        }
    }
}

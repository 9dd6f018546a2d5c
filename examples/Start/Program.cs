// The host's part of a phone, and no more: starts the app's launcher through the Android stand-in,
// hands in a score file as the "open with" intent, then reads commands from standard input, one a
// line, and prints what the screen shows after each.
using System;
using System.Linq;
using Android.App;
using Android.Content;

namespace Start
{
    public static class Program
    {
        const string Usage =
@"commands: tap ID [X Y] | longpress ID [X Y] | drag ID X1 Y1 X2 Y2 | pinch ID FACTOR | menu ID | row LIST POS | check LIST POS | child LIST GROUP CHILD
  | set ID VALUE | button positive|negative|neutral | item POS | search TEXT | back
  | notify ACTION | broadcast ACTION [KEY=VALUE...] | answer FILE... | start CLASS | wait MS | png FILE | show | quit";

        public static int Main(string[] args)
        {
            Android.Content.Res.ResourceTable.ResourceClass = typeof(TelvaLia.Resource);
            Intent intent = null;
            if (args.Length > 0)
            {
                // As Android's "open with": a view intent with the file's uri, aimed at the launcher.
                intent = new Intent(Intent.ActionView, Android.Net.Uri.FromFile(new Java.IO.File(System.IO.Path.GetFullPath(args[0]))));
            }
            Host.Start(typeof(TelvaLia.PracticeBird), intent);
            Show();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                if (words[0] == "quit") break;
                Console.WriteLine("> " + line.Trim());
                try
                {
                    Run(words, line.Trim());
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
                Show();
            }
            return 0;
        }

        static void Run(string[] w, string line)
        {
            string rest(int n) => string.Join(" ", line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(n));
            float? at(int n) => w.Length > n ? float.Parse(w[n], System.Globalization.CultureInfo.InvariantCulture) : (float?)null;
            switch (w[0])
            {
                case "tap": Host.Tap(w[1], at(2), at(3)); break;
                case "longpress": Host.LongPress(w[1], at(2), at(3)); break;
                case "drag": Host.Drag(w[1], at(2).Value, at(3).Value, at(4).Value, at(5).Value); break;
                case "pinch": Host.Pinch(w[1], at(2).Value); break;
                case "menu": Host.ChooseMenuItem(w[1]); break;
                case "row": Host.ClickRow(w[1], int.Parse(w[2])); break;
                case "check": Host.LongPressRow(w[1], int.Parse(w[2])); break;
                case "child": Host.ClickChild(w[1], int.Parse(w[2]), int.Parse(w[3])); break;
                case "set": Host.SetValue(w[1], rest(2)); break;
                case "button": Host.PressDialogButton(w[1]); break;
                case "item": Host.ChooseDialogItem(int.Parse(w[1])); break;
                case "search": Host.Search(rest(1)); break;
                case "back": Host.Back(); break;
                case "notify": Host.PressNotificationAction(w[1]); break;
                case "broadcast": Host.SendBroadcast(Broadcast(w)); break;
                case "answer": Host.AnswerRequest(w.Skip(1).ToArray()); break;
                case "start": StartActivity(w[1]); break;
                case "wait": Host.Wait(int.Parse(w[1])); break;
                case "png": Host.SaveScreen(w[1]); Console.WriteLine("saved " + w[1]); break;
                case "show": break;
                default: Console.WriteLine(Usage); break;
            }
        }

        /// <summary>
        /// The intent of "broadcast ACTION [KEY=VALUE...]": a short action is Android's (HEADSET_PLUG), an
        /// integer value an int extra, any other a string extra.
        /// </summary>
        static Intent Broadcast(string[] w)
        {
            var intent = new Intent(w[1].Contains('.') ? w[1] : "android.intent.action." + w[1]);
            foreach (string[] extra in w.Skip(2).Select(e => e.Split('=', 2)))
            {
                if (int.TryParse(extra[1], out int number)) intent.PutExtra(extra[0], number);
                else intent.PutExtra(extra[0], extra[1]);
            }
            return intent;
        }

        /// <summary>
        /// Starts an activity by its class name (full or simple), from the activity on top, as the
        /// host can start any activity of the app.
        /// </summary>
        static void StartActivity(string name)
        {
            Type type = typeof(TelvaLia.PracticeBird).Assembly.GetTypes()
                .FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && (t.FullName == name || t.Name == name))
                ?? throw new ArgumentException("no activity " + name);
            Activity current = Host.CurrentActivity;
            if (current == null)
            {
                Host.Start(type);
                return;
            }
            Host.Run(() => current.StartActivity(new Intent(current, type)));
            Host.Idle();
        }

        static void Show()
        {
            Host.Idle();
            Console.WriteLine(Host.Describe());
            foreach (var e in Host.Errors) Console.WriteLine("! error on the UI thread: " + e);
            Host.Errors.Clear();
        }
    }
}

// Stand-in for Android.Views' LayoutInflater, MenuInflater, IMenu/IMenuItem, ActionMode and Window
// (Mono.Android): layouts and menus are read from the app's layout/*.xml and menu/*.xml at run time (see
// ResourceTable); an element names a widget class (simple names are Android.Widget/Android.Views classes, dotted
// names are .NET or Java class names, found case-insensitively among the loaded assemblies); the window holds an
// action bar above the content view.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80, Fullscreen = 0x400 }

    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0, LowProfile = 1, HideNavigation = 2, Fullscreen = 4, LayoutStable = 0x100,
        LayoutHideNavigation = 0x200, LayoutFullscreen = 0x400, Immersive = 0x800, ImmersiveSticky = 0x1000,
    }

    [Flags]
    public enum StatusBarVisibility { Visible = 0, Hidden = 1 }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0, Left = 3, Right = 5, Top = 48, Bottom = 80, CenterVertical = 16, CenterHorizontal = 1,
        Center = 17, FillVertical = 112, FillHorizontal = 7, Fill = 119, Start = 8388611, End = 8388613,
    }

    public enum DescendantFocusability { BeforeDescendants = 0x20000, AfterDescendants = 0x40000, BlockDescendants = 0x60000 }

    /// <summary>The attributes of a layout element, as given to a view's (Context, IAttributeSet) constructor.</summary>
    internal sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        internal XmlAttributeSet(XElement element) { Element = element; }
        internal XElement Element { get; }
        internal string this[string name] => (string)Element.Attributes().FirstOrDefault(a => a.Name.LocalName == name);
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private static readonly Dictionary<string, Type> classes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        private LayoutInflater(Context context) { Context = context; }

        public Context Context { get; }

        public static LayoutInflater FromContext(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            XElement xml = ResourceTable.GetXml(resource);
            View view = Create(xml, root);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        private View Create(XElement element, ViewGroup parent)
        {
            // Only the include's id is carried over to the included view; Android also applies the
            // include's layout_width and layout_height when both are given. A merge element gets
            // no special handling here, unlike Android's inflater.
            if (element.Name.LocalName == "include")
            {
                XElement included = ResourceTable.GetXml(ResourceTable.IdOfReference(new XmlAttributeSet(element)["layout"]));
                View view = Create(included, parent);
                var inclAttrs = new XmlAttributeSet(element);
                if (inclAttrs["id"] != null) view.Id = ResourceTable.IdOfReference(inclAttrs["id"]);
                return view;
            }
            var attrs = new XmlAttributeSet(element);
            View created = Instantiate(ClassOf(element.Name.LocalName), attrs);
            ViewLayout.Apply(created, attrs);
            if (created is ViewGroup group)
                foreach (XElement child in element.Elements())
                    group.AddView(Create(child, group));
            created.OnFinishInflate();
            return created;
        }

        /// <summary>
        /// A view class without a (Context, IAttributeSet) constructor is built with its (Context)
        /// one, whereas Android's inflater needs the two-argument constructor and fails without it.
        /// </summary>
        private View Instantiate(Type type, XmlAttributeSet attrs)
        {
            ConstructorInfo withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            if (withAttrs != null)
                return (View)withAttrs.Invoke(new object[] { Context, attrs });
            return (View)Activator.CreateInstance(type, Context);
        }

        /// <summary>Loads the assemblies the program refers to (a view class may live in one not used yet).</summary>
        private static void LoadReferencedAssemblies()
        {
            var seen = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (queue.Count > 0)
            {
                foreach (AssemblyName reference in queue.Dequeue().GetReferencedAssemblies())
                {
                    if (!seen.Add(reference.Name)) continue;
                    try { queue.Enqueue(Assembly.Load(reference)); } catch (System.IO.IOException) { } catch (BadImageFormatException) { }
                }
            }
        }

        /// <summary>The view class an element or a menu's actionViewClass names.</summary>
        internal static Type ClassOf(string name)
        {
            lock (classes)
            {
                if (classes.TryGetValue(name, out Type known)) return known;
                LoadReferencedAssemblies();
                // a class of an assembly nothing refers to yet: try the assemblies its namespace names
                string[] parts = name.Split('.');
                for (int i = 1; i < parts.Length; i++)
                {
                    try { Assembly.Load(string.Join(".", parts, 0, i)); } catch (System.IO.IOException) { } catch (BadImageFormatException) { }
                }
                var views = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                    .Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract).ToList();
                Type type;
                // Simple names are looked up only in Android.Widget and Android.Views. Dotted
                // names match case-insensitively and, failing that, without a leading com.;
                // Android loads a dotted name as the exact, case-sensitive Java class name.
                if (!name.Contains('.'))
                    type = views.FirstOrDefault(t => t.Name == name && (t.Namespace == "Android.Widget" || t.Namespace == "Android.Views"));
                else
                    type = views.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
                        ?? views.FirstOrDefault(t => string.Equals(t.FullName, name.StartsWith("com.") ? name.Substring(4) : name, StringComparison.OrdinalIgnoreCase));
                if (type == null) throw new InflateException("Binary XML file: Error inflating class " + name);
                return classes[name] = type;
            }
        }
    }

    /// <summary>
    /// Derives from System.Exception, whereas Android's InflateException is a Java
    /// RuntimeException.
    /// </summary>
    public class InflateException : Exception
    {
        public InflateException(string message) : base(message) { }
    }

    // ---------------------------------------------------------------------------------------- menus

    public interface IMenu
    {
        IMenuItem FindItem(int id);
        IMenuItem Add(int groupId, int itemId, int order, string title);
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        string TitleFormatted { get; }
        Drawable Icon { get; }
        View ActionView { get; }
        bool IsChecked { get; }
        bool IsVisible { get; }
        bool IsCheckable { get; }
        IMenuItem SetChecked(bool isChecked);
        IMenuItem SetVisible(bool visible);
        IMenuItem SetIcon(Drawable icon);
        IMenuItem SetCheckable(bool checkable);
    }

    internal sealed class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();

        internal Menu(Context context) { Context = context; }
        internal Context Context { get; }

        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);

        /// <summary>
        /// groupId and order are ignored, so items keep the order they were added in, whereas
        /// Android sorts a menu's items by their order.
        /// </summary>
        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItem(itemId, title);
            Items.Add(item);
            return item;
        }
    }

    internal sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        internal MenuItem(int id, string title) { ItemId = id; TitleFormatted = title; }

        public int ItemId { get; }
        public string TitleFormatted { get; }
        public Drawable Icon { get; private set; }
        public View ActionView { get; internal set; }
        public bool IsChecked { get; private set; }
        public bool IsVisible { get; private set; } = true;
        public bool IsCheckable { get; private set; }

        public IMenuItem SetChecked(bool isChecked) { IsChecked = isChecked; return this; }
        public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
        public IMenuItem SetIcon(Drawable icon) { Icon = icon; return this; }
        public IMenuItem SetCheckable(bool checkable) { IsCheckable = checkable; return this; }
        public override string ToString() => TitleFormatted;
    }

    public class MenuInflater : Java.Lang.Object
    {
        private readonly Context _context;

        public MenuInflater(Context context) { _context = context; }

        /// <summary>Adds the items of the menu file (groups and sub-menus flattened) to the menu.</summary>
        public void Inflate(int menuRes, IMenu menu)
        {
            // Sub-menus become items of this same menu and groups add nothing of their own.
            // Android instead gives an item its own sub-menu and lets a group set its items'
            // checkable, visible and enabled state. Attributes such as enabled and showAsAction
            // are not read.
            foreach (XElement element in ResourceTable.GetXml(menuRes).Descendants().Where(e => e.Name.LocalName == "item"))
            {
                var attrs = new XmlAttributeSet(element);
                var item = (MenuItem)menu.Add(0, ResourceTable.IdOfReference(attrs["id"]), 0, ResourceTable.Text(attrs["title"]));
                if (attrs["icon"] != null) item.SetIcon(_context.Resources.GetDrawable(ResourceTable.IdOfReference(attrs["icon"])));
                item.SetCheckable(attrs["checkable"] == "true");
                item.SetChecked(attrs["checked"] == "true");
                item.SetVisible(attrs["visible"] != "false");
                if (attrs["actionViewClass"] != null)
                    item.ActionView = (View)Activator.CreateInstance(LayoutInflater.ClassOf(attrs["actionViewClass"]), _context);
            }
        }
    }

    /// <summary>The contextual action bar a multi-choice list starts; its menu is the listener's.</summary>
    public class ActionMode : Java.Lang.Object
    {
        public interface ICallback
        {
            bool OnActionItemClicked(ActionMode mode, IMenuItem item);
            bool OnCreateActionMode(ActionMode mode, IMenu menu);
            void OnDestroyActionMode(ActionMode mode);
            bool OnPrepareActionMode(ActionMode mode, IMenu menu);
        }

        private readonly Android.App.Activity _activity;
        private readonly ICallback _callback;
        private bool _finished;

        internal ActionMode(Android.App.Activity activity, ICallback callback)
        {
            _activity = activity;
            _callback = callback;
            Menu = new Menu(activity);
            MenuInflater = new MenuInflater(activity);
        }

        internal Menu Menu { get; }
        public MenuInflater MenuInflater { get; }
        public string Title { get; set; }
        internal event Action Finished;

        public void Finish()
        {
            if (_finished) return;
            _finished = true;
            _callback.OnDestroyActionMode(this);
            if (_activity.CurrentActionMode == this) _activity.CurrentActionMode = null;
            Finished?.Invoke();
        }

        internal void PerformItem(int id)
        {
            IMenuItem item = Menu.FindItem(id) ?? throw new InvalidOperationException("the selection menu has no item " + ResourceTable.NameOf(id));
            _callback.OnActionItemClicked(this, item);
        }
    }

    // ---------------------------------------------------------------------------------------- window

    public class Window : Java.Lang.Object
    {
        private readonly FrameLayout _content;

        internal Window(Context context, bool withActionBar = false)
        {
            Context = context;
            // An activity's window fills the screen; a dialog's is as high as its content.
            int height = withActionBar ? ViewGroup.LayoutParams.MatchParent : ViewGroup.LayoutParams.WrapContent;
            var decor = new LinearLayout(context) { Orientation = Orientation.Vertical };
            decor.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, height);
            if (withActionBar) decor.AddView(ActionBarView = new ActionBarView(context));
            _content = new FrameLayout(context) { LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, height) };
            decor.AddView(_content);
            DecorView = decor;
        }

        public Context Context { get; }
        public View DecorView { get; }
        internal ActionBarView ActionBarView { get; }
        public WindowManagerFlags Flags { get; private set; }
        internal Drawable BackgroundDrawable { get; private set; }

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        public void SetBackgroundDrawable(Drawable drawable) => BackgroundDrawable = drawable;
        /// <summary>
        /// For a dialog only the height given here counts: Screen.Layout always places it nine
        /// tenths of the screen wide.
        /// </summary>
        public void SetLayout(int width, int height) => DecorView.LayoutParameters = new ViewGroup.LayoutParams(width, height);
        /// <summary>
        /// The gravity is ignored: Screen.Layout centres every dialog whatever is set.
        /// </summary>
        public void SetGravity(GravityFlags gravity) { }
        /// <summary>
        /// Searches only the content view, so the action bar is not found; Android's
        /// Window.findViewById searches the whole decor view.
        /// </summary>
        public View FindViewById(int id) => _content.FindViewById(id);

        internal void SetContentView(View view)
        {
            _content.RemoveAllViews();
            if (view.LayoutParameters == null)
                view.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, _content.LayoutParameters.Height);
            _content.AddView(view);
        }
    }

    /// <summary>The action bar's look: the activity's title and the overflow menu's mark.</summary>
    internal sealed class ActionBarView : TextView
    {
        internal ActionBarView(Context context) : base(context)
        {
            LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)(56 * context.Resources.DisplayMetrics.Density));
            TextSize = 20;
            SetTextColor(Android.Graphics.Color.White);
            SetBackgroundColor(new Android.Graphics.Color(0x30, 0x3f, 0x9f));
        }

        internal bool HomeAsUp { get; set; }
        internal bool ShowTitle { get; set; } = true;

        /// <summary>The title is the activity's Title or its class name.</summary>
        public override string Text
        {
            get => ShowTitle ? (Context as Android.App.Activity)?.Title ?? Context.GetType().Name : "";
            set { }
        }

        protected override void OnDraw(Android.Graphics.Canvas canvas)
        {
            float d = Context.Resources.DisplayMetrics.Density;
            var paint = new Android.Graphics.Paint { Color = Android.Graphics.Color.White, TextSize = 24 * d, AntiAlias = true };
            ActionMode mode = (Context as Android.App.Activity)?.CurrentActionMode;
            if (mode != null)
            {
                // the contextual action bar of a selection mode covers the action bar
                canvas.DrawRect(0, 0, Width, Height, new Android.Graphics.Paint { Color = new Android.Graphics.Color(0x42, 0x42, 0x42) });
                canvas.DrawText("\u2715  " + (mode.Title ?? ""), 16 * d, Height / 2f + 8 * d, paint);
                canvas.DrawText("\u22ee", Width - 24 * d, Height / 2f + 8 * d, paint);
                return;
            }
            if (HomeAsUp) canvas.DrawText("\u2190", 16 * d, Height / 2f + 8 * d, paint);
            canvas.DrawText("\u22ee", Width - 24 * d, Height / 2f + 8 * d, paint);
            DrawText(canvas, (HomeAsUp ? 56 : 16) * d, Android.Graphics.Color.White);
        }
    }
}

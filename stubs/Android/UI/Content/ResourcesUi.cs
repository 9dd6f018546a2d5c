// Stand-in for the UI side of Android.Content.Res.Resources (Mono.Android): drawables by id (a placeholder
// drawable of the app's drawable folder is a plain shape; a colour resource is a colour drawable) and the
// exception for an id the app does not hold.
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Content.Res
{
    public partial class Resources
    {
        public class NotFoundException : System.Exception
        {
            public NotFoundException(string message) : base(message) { }
        }

        public Drawable GetDrawable(int id)
        {
            string name = ResourceTable.NameOf(id) ?? throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
            if (name.StartsWith("color/")) return new ColorDrawable(new Color(ResourceTable.GetColor(id)));
            return new ResourceDrawable(name);
        }
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>A shape drawable of the app's drawable folder: it fills its bounds with the shape's solid colour,
    /// and draws nothing when the shape has none (the app's placeholders are such blank shapes).</summary>
    internal sealed class ResourceDrawable : Drawable
    {
        private readonly Color? _solid;

        internal ResourceDrawable(string name)
        {
            Name = name;
            string path = System.IO.Path.Combine(Android.Content.Res.ResourceTable.Folder, name + ".xml");
            if (!System.IO.File.Exists(path)) return;
            var solid = System.Linq.Enumerable.FirstOrDefault(System.Xml.Linq.XDocument.Load(path).Descendants(), e => e.Name.LocalName == "solid");
            string color = (string)System.Linq.Enumerable.FirstOrDefault(solid?.Attributes() ?? new System.Xml.Linq.XAttribute[0], a => a.Name.LocalName == "color");
            if (color != null && color.StartsWith("#"))
                _solid = new Color(unchecked((int)(System.Convert.ToUInt32(color.Substring(1), 16) | (color.Length == 7 ? 0xff000000 : 0))));
        }

        internal string Name { get; }

        public override void Draw(Canvas canvas)
        {
            if (_solid.HasValue) canvas.DrawRect(Bounds, new Paint { Color = ColorFilter ?? _solid.Value });
        }
    }
}

namespace Android.Content.Res
{
    public partial class Resources
    {
        /// <summary>The activity's theme (PsMainTheme); colours do not depend on it here.</summary>
        public class Theme : Java.Lang.Object
        {
        }
    }
}

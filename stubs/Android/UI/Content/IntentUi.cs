// Stand-in for Android.Content.ClipData and Intent.ClipData (Mono.Android): the uris a document picker hands back
// when a person chooses several files.
using System.Linq;

namespace Android.Content
{
    public partial class Intent
    {
        public ClipData ClipData { get; set; }
    }

    public class ClipData : Java.Lang.Object
    {
        private readonly Android.Net.Uri[] _uris;

        public ClipData(string label, string[] mimeTypes, Android.Net.Uri[] uris) { _uris = uris.ToArray(); }

        public int ItemCount => _uris.Length;
        public Item GetItemAt(int index) => new Item(_uris[index]);

        public class Item : Java.Lang.Object
        {
            public Item(Android.Net.Uri uri) { Uri = uri; }
            public Android.Net.Uri Uri { get; }
        }
    }
}

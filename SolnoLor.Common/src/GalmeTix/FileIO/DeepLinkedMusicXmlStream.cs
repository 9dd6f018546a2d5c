using System;
using System.IO;
using System.Net;

namespace GalmeTix.FileIO
{
    public class DeepLinkedMusicXmlStream : MemoryStream
    {
        public Uri MusicXmlUri { get; protected set; }

        public DeepLinkedMusicXmlStream(Uri musicXmlUri)
        {
            this.MusicXmlUri = musicXmlUri;
            if (this.MusicXmlUri != null)
            {
                WebRequest request = WebRequest.Create(this.MusicXmlUri);
                (request as HttpWebRequest).UserAgent = "PracticeBird";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                {
                    responseStream.CopyTo(this);
                }
                Position = 0;
            }
        }
        
        /// <summary>
        /// Checks whether the current Stream is a zip stream.
        /// Position will be set to 0 before and after the check
        /// </summary>
        /// <returns></returns>
        public bool IsZip()
        {
            if (Length < 4)
            {
                return false;
            }

            byte[] buffer = new byte[4];
            this.Read(buffer, 0, 4);
            Position = 0;

            return DeepLinkedMusicXmlStream.IsZip(buffer);
        }

        public static Uri GetMusicXmlUriFromDeepLinkPath(string deepLinkPath)
        {
            Uri musicXmlUri = null;

            string[] parts = deepLinkPath.Split('/');
            for(int i = 0; i < parts.Length - 1; i++)
            {
                if("musicxmlpath".Equals(parts[i]))
                {
                    if(!Uri.TryCreate(Uri.UnescapeDataString(parts[i + 1]), UriKind.Absolute, out musicXmlUri))
                    {
                        //failed, so we return null
                        return null;
                    }
                }
            }
            //case when not found, also return null
            return musicXmlUri;
        }

        /// <summary>
        /// The zip signature is guaranteed by specification to be at offset 0 in the stream.
        /// Check if the first 4 bytes of the given byte array equal the zip magic number.
        /// See https://en.wikipedia.org/wiki/List_of_file_signatures
        /// See https://de.wikipedia.org/wiki/ZIP_%28Dateiformat%29
        /// </summary>
        /// <returns></returns>
        public static bool IsZip(byte[] beginningBytes)
        {
            if (beginningBytes.Length < 4)
            {
                return false;
            }

            if (beginningBytes[0] == 0x50 && beginningBytes[1] == 0x4B && beginningBytes[2] == 0x03 && beginningBytes[3] == 0x04
                || beginningBytes[0] == 0x04 && beginningBytes[1] == 0x03 && beginningBytes[2] == 0x4B && beginningBytes[3] == 0x50)
            {
                return true;
            }
            return false;
        }
    }
}

/*
 * Contract for opening named resources under a resource path as streams, checking that they exist,
 * and listing resource names.
 */
using System.Collections.Generic;
using System.IO;

namespace PS.Forms.Modules.VoiceApp.Base.Interfaces
{
    public interface IResourceManager
    {
        Stream openStreamFromResourcePath(string resourcePath, string resourceName);
        bool resourceExists(string resourcePath, string resourceName);
        IEnumerable<string> NormalizedResourceList { get; }
    }
}

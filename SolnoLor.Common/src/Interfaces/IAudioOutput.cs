/*
 * An audio sink: start, feed it untyped sample data through addSample, then finalize.
 */
#region using directives

using System;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IAudioOutput : IDisposable
    {
        void start();
        bool addSample(Object audioData);
        void finalize();
    }
}

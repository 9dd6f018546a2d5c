/*
 * A disposable file handle with open and close, reads and writes of byte ranges, seeking, and its
 * file's path.
 */
using System;
using System.IO;

namespace SolnoLor.Common.Interfaces
{
    public interface IFileStream : IDisposable
    {
        long Length { get; }
        long Position { get; set; }
        bool open();
        void close();
        int read(byte[] buffer, int offset, int count);
        int write(byte[] buffer, int offset, int count);
        long seek(long offset, SeekOrigin origin);
        string filePath();
    }
}

/*
 * Wraps a FileStream that is created lazily: the constructor only records path, mode and access,
 * and open() creates the underlying stream. Length, Position, write, close and Dispose assume
 * open() has already been called.
 */
using SolnoLor.Common.Interfaces;
using System.IO;

namespace GalmeTix.FileIO
{
    public class WinFileStream : IFileStream
    {
        private FileStream fileStream;
        private string path;
        private FileMode mode;
        private FileAccess fileAccess;

        public WinFileStream(string path, FileMode mode, FileAccess fileAccess)
        {
            this.path = path;
            this.mode = mode;
            this.fileAccess = fileAccess;
        }

        public long Length => fileStream.Length;
        public long Position {
            get => fileStream.Position;
            set => fileStream.Position = value;
        }

        public bool open()
        {
            fileStream = new FileStream(path, mode, fileAccess);
            return true;
        }
        public void close()
        {
            fileStream.Close();
        }
        public int read(byte[] buffer, int offset, int count)
        {
            // A closed stream reports CanRead false, so read reopens the file with the stored
            // mode, starting again at position zero.
            if (!fileStream.CanRead)
            {
                open();
            }
            return fileStream.Read(buffer, offset, count);
        }
        public int write(byte[] buffer, int offset, int count)
        {
            fileStream.Write(buffer, offset, count);
            // Reports the requested count because FileStream.Write either writes every byte or
            // throws.
            return count;
        }
        public long seek(long offset, SeekOrigin origin)
        {
            // Reopens the same way as read, since a closed stream reports CanSeek false.
            if (!fileStream.CanSeek)
            {
                open();
            }
            return fileStream.Seek(offset, origin);
        }
        public string filePath()
        {
            return path;
        }
        public void Dispose()
        {
            fileStream.Dispose();
        }
    }
}

/*
 * A thin IFileStream wrapper that opens the FileStream in its constructor and forwards every call
 * to it, so open() has nothing to do and just reports success.
 */
using SolnoLor.Common.Interfaces;
using System.IO;

namespace SolnoLor.Common
{
    public class WinFileStream : IFileStream
    {
        private FileStream _fileStream;
        private string _path;

        public WinFileStream(string path, FileMode mode, FileAccess fileAccess)
        {
            _path = path;
            // Opening here means a missing file or denied access throws from the constructor.
            _fileStream = new FileStream(path, mode, fileAccess);
        }

        public long Length => _fileStream.Length;
        public long Position {
            get => _fileStream.Position;
            set => _fileStream.Position = value;
        }

        public bool open()
        {
            return true;
        }
        public void close()
        {
            // After close, reads, writes and seeks throw, since nothing reopens the stream.
            _fileStream.Close();
        }
        public int read(byte[] buffer, int offset, int count)
        {
            return _fileStream.Read(buffer, offset, count);
        }
        public int write(byte[] buffer, int offset, int count)
        {
            _fileStream.Write(buffer, offset, count);
            // Returns the requested count because FileStream.Write either writes all bytes or
            // throws.
            return count;
        }
        public long seek(long offset, SeekOrigin origin)
        {
            return _fileStream.Seek(offset, origin);
        }
        public void Dispose()
        {
            _fileStream.Dispose();
        }
        public string filePath()
        {
            return _path;
        }
    }
}

// Stand-in for Java.Util.Locale and Java.Nio.ByteBuffer (Mono.Android's Java binding): the locale is .NET's
// current culture; the byte buffer is a byte array with a position, as the media codec stand-in hands out.
using System;
using System.Globalization;

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        private readonly CultureInfo _culture;
        private Locale(CultureInfo culture) { _culture = culture; }

        public static Locale Default => new Locale(CultureInfo.CurrentCulture);

        public string Language => _culture.TwoLetterISOLanguageName == "iv" ? "en" : _culture.TwoLetterISOLanguageName;

        /// <summary>As Java: language_COUNTRY, e.g. "en_US"; the invariant culture counts as "en".</summary>
        public override string ToString() => string.IsNullOrEmpty(_culture.Name) ? "en" : _culture.Name.Replace('-', '_');
    }
}

namespace Java.Nio
{
    public class ByteBuffer : Java.Lang.Object
    {
        internal readonly byte[] Data;
        private int _position;
        internal int Limit;

        public ByteBuffer(int capacity)
        {
            Data = new byte[capacity];
            Limit = capacity;
        }

        public static ByteBuffer Allocate(int capacity) => new ByteBuffer(capacity);

        public int Capacity() => Data.Length;

        public int Position() => _position;

        public ByteBuffer Position(int newPosition)
        {
            _position = newPosition;
            return this;
        }

        public ByteBuffer Clear()
        {
            _position = 0;
            Limit = Data.Length;
            return this;
        }

        public ByteBuffer Put(byte[] src)
        {
            if (src.Length > Limit - _position)
                throw new InvalidOperationException("BufferOverflowException");
            Array.Copy(src, 0, Data, _position, src.Length);
            _position += src.Length;
            return this;
        }

        public ByteBuffer Get(byte[] dst, int offset, int length)
        {
            if (length > Limit - _position)
                throw new InvalidOperationException("BufferUnderflowException");
            Array.Copy(Data, _position, dst, offset, length);
            _position += length;
            return this;
        }
    }
}

// Stand-in for Java.Lang (Mono.Android's Java binding): Object as the base of bound types, Exception and
// OutOfMemoryError, Runtime's memory figures (from the .NET GC), JavaSystem, String.Format, ICharSequence,
// and Class/Reflect.Field over .NET reflection.
using System;
using System.Reflection;

namespace Java.Lang
{
    public partial class Object : IDisposable
    {
        public Class Class => new Class(GetType());

        public virtual void Dispose()
        {
        }

        public static implicit operator Object(string text) => text == null ? null : new JavaString(text);

        public static explicit operator string(Object value) => value?.ToString();
    }

    /// <summary>A .NET string carried as a Java object (Java's String is an Object).</summary>
    public sealed class JavaString : Object, ICharSequence
    {
        private readonly string _text;
        public JavaString(string text) { _text = text; }
        public int Length() => _text.Length;
        public override string ToString() => _text;
        public override bool Equals(object obj) => obj is JavaString other && other._text == _text;
        public override int GetHashCode() => _text.GetHashCode();
    }

    public interface ICharSequence
    {
        int Length();
        string ToString();
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception inner) : base(message, inner) { }
    }

    public class OutOfMemoryError : Exception
    {
        public OutOfMemoryError(string message) : base(message) { }
    }

    public class Runtime
    {
        private static readonly Runtime runtime = new Runtime();
        public static Runtime GetRuntime() => runtime;

        /// <summary>The memory the process may use: the GC's available memory budget.</summary>
        public long MaxMemory() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        public long TotalMemory() => GC.GetTotalMemory(false);
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public static class String
    {
        /// <summary>Java's format: %s, %d, %f (with precision), %x, %%, %n, each with an optional argument index "1$".</summary>
        public static string Format(string format, params object[] args)
        {
            int next = 0;
            return System.Text.RegularExpressions.Regex.Replace(format, @"%(?:(\d+)\$)?(?:\.(\d+))?([sdfx%n])", m =>
            {
                char conversion = m.Groups[3].Value[0];
                if (conversion == '%') return "%";
                if (conversion == 'n') return "\n";
                object arg = args[m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++];
                switch (conversion)
                {
                    case 'd': return System.Convert.ToInt64(arg).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    case 'x': return System.Convert.ToInt64(arg).ToString("x");
                    case 'f': return System.Convert.ToDouble(arg).ToString("F" + (m.Groups[2].Success ? m.Groups[2].Value : "6"), System.Globalization.CultureInfo.InvariantCulture);
                    default: return arg?.ToString() ?? "null";
                }
            });
        }
    }

    public class Class
    {
        private readonly Type _type;
        public Class(Type type) { _type = type; }

        /// <summary>Finds a field declared on the type or one of its bases, whatever its access.</summary>
        public Reflect.Field GetDeclaredField(string name)
        {
            for (Type t = _type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null)
                    return new Reflect.Field(field);
            }
            throw new NoSuchFieldException(name);
        }
    }

    public class NoSuchFieldException : Exception
    {
        public NoSuchFieldException(string name) : base(name) { }
    }
}

namespace Java.Lang.Reflect
{
    public class Field : Java.Lang.Object
    {
        private readonly System.Reflection.FieldInfo _field;
        public Field(System.Reflection.FieldInfo field) { _field = field; }
        public bool Accessible { get; set; }
        public Java.Lang.Object Get(Java.Lang.Object obj) => (Java.Lang.Object)_field.GetValue(obj);
    }
}

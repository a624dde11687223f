// Stand-in for the Java types the Droid code uses: plain .NET classes doing the same small jobs.
using System;

namespace Java.Lang
{
    public class Object
    {
        /// <summary>Java hands arrays (such as the picked files' Uri[]) over as one object.</summary>
        public static implicit operator Object(Array value) => value == null ? null : new JavaArray(value);
    }

    public class JavaArray : Object
    {
        public JavaArray(Array items) { Items = items; }
        public Array Items { get; }
    }

    public class String : Object
    {
        readonly string value;
        public String(string value) { this.value = value; }
        public override string ToString() => value;
    }
}

namespace Java.IO
{
    /// <summary>A path on this machine's disk.</summary>
    public class File : Java.Lang.Object
    {
        public static readonly string Separator = "/";
        readonly string path;

        public File(string path) { this.path = path; }
        public File(File parent, string child) { path = System.IO.Path.Combine(parent.path, child); }

        public bool Exists() => System.IO.File.Exists(path) || System.IO.Directory.Exists(path);
        public bool Mkdirs() => System.IO.Directory.CreateDirectory(path).Exists;
        public string AbsolutePath => System.IO.Path.GetFullPath(path);
        public override string ToString() => path;
    }
}

namespace Java.Interop
{
    /// <summary>Names a method as the page's script calls it.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

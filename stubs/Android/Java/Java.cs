// Device stand-in for Java.Lang.Object and Java.IO.File of Mono.Android (the Java bridge types the
// Droid head sees). Not the real Mono.Android: plain .NET objects with the members callers use.
namespace Java.Lang
{
	public class Object : System.IDisposable
	{
		public System.IntPtr Handle => System.IntPtr.Zero;
		public virtual void Dispose() { }
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
		public string AbsolutePath { get; }
		public string Path => AbsolutePath;
		public override string ToString() => AbsolutePath;
	}
}

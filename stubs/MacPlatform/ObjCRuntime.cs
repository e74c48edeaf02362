// Stand-in for the macOS platform: ObjCRuntime (native handles and selectors).
using System;
using System.Threading;

namespace ObjCRuntime
{
	public struct NativeHandle
	{
		static long next;
		readonly IntPtr handle;
		NativeHandle(IntPtr handle) { this.handle = handle; }
		/// <summary>
		/// Handles here are sequential counter values, not pointers from the Objective-C runtime.
		/// </summary>
		internal static NativeHandle Next() => new NativeHandle(new IntPtr(Interlocked.Increment(ref next)));
		public static implicit operator IntPtr(NativeHandle h) => h.handle;
	}

	public class Selector
	{
		public Selector(string name) { Name = name; }
		internal string Name { get; }
		public override string ToString() => Name;
	}
}

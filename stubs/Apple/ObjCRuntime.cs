// Replaces part of Xamarin.Mac's ObjCRuntime (stand-in of the Apple APIs): Selector, and the lookups the Objective-C
// runtime does for the host: the class registered under a name, the method exported for a selector, the object of a
// handle, and objc_msgSendSuper (objc.c) for the front-end's own DllImport of /usr/lib/libobjc.dylib.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Foundation;

namespace ObjCRuntime
{
	public class Selector
	{
		static readonly Dictionary<string, IntPtr> handles = new Dictionary<string, IntPtr> ();

		public string Name { get; private set; }
		public IntPtr Handle { get; private set; }

		public Selector (string name)
		{
			Name = name;
			Handle = GetHandle (name);
		}

		// Selectors are unique by name
		public static IntPtr GetHandle (string name)
		{
			lock (handles) {
				IntPtr h;
				if (!handles.TryGetValue (name, out h)) {
					h = new IntPtr (handles.Count + 1);
					handles[name] = h;
				}
				return h;
			}
		}

		public static Selector FromHandle (IntPtr sel)
		{
			lock (handles) {
				return new Selector (handles.First (h => h.Value == sel).Key);
			}
		}
	}

	static class Runtime
	{
		const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		delegate void MessageSendSuperHandler (IntPtr receiver, IntPtr selector, IntPtr arg1, NSRange arg2);
		delegate void SetHandler (MessageSendSuperHandler handler);

		static readonly MessageSendSuperHandler messageSendSuper = MessageSendSuper;
		static readonly Dictionary<IntPtr, WeakReference<NSObject>> objects = new Dictionary<IntPtr, WeakReference<NSObject>> ();
		static IntPtr objcLibrary;

		// At start: libobjc-stand-in.so, built from objc.c beside the program, is handed MessageSendSuper and
		// stands in for the Objective-C runtime's library
		public static void Start ()
		{
			if (objcLibrary != IntPtr.Zero)
				return;
			objcLibrary = NativeLibrary.Load (Path.Combine (AppContext.BaseDirectory, "libobjc-stand-in.so"));
			Marshal.GetDelegateForFunctionPointer<SetHandler> (NativeLibrary.GetExport (objcLibrary, "objc_stand_in_set_handler")) (messageSendSuper);
			AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) => name == "/usr/lib/libobjc.dylib" ? objcLibrary : IntPtr.Zero;
		}

		// objc_msgSendSuper: the method that the receiver's base class exports for the selector, with the object of
		// the argument's handle and the range. An exception can't cross the native call: it is written out
		static void MessageSendSuper (IntPtr receiver, IntPtr selector, IntPtr arg1, NSRange arg2)
		{
			try {
				var target = GetNSObject (receiver);
				var m = FindMethod (target.GetType ().BaseType, Selector.FromHandle (selector).Name);
				m.Invoke (target, new object[] { GetNSObject (arg1), arg2 });
			} catch (Exception ex) {
				Console.Error.WriteLine ("objc_msgSendSuper: " + (ex is TargetInvocationException ? ex.InnerException : ex));
			}
		}

		public static void Register (NSObject obj)
		{
			lock (objects)
				objects[obj.Handle] = new WeakReference<NSObject> (obj);
		}

		// The object that the handle stands for
		public static NSObject GetNSObject (IntPtr handle)
		{
			// A handle with no live registered object gives null in this stub. Xamarin.Mac instead
			// makes a managed object for such a handle.
			WeakReference<NSObject> r;
			NSObject obj;
			lock (objects)
				return objects.TryGetValue (handle, out r) && r.TryGetTarget (out obj) ? obj : null;
		}

		// The class registered (RegisterAttribute) under the name, as the nib and Info.plist name it
		public static Type GetRegisteredType (string name)
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies ()) {
				Type[] types;
				try {
					types = assembly.GetTypes ();
				} catch (ReflectionTypeLoadException ex) {
					types = ex.Types.Where (t => t != null).ToArray ();
				}
				foreach (var t in types) {
					var r = t.GetCustomAttribute<RegisterAttribute> (false);
					if (r != null && r.Name == name)
						return t;
				}
			}
			return null;
		}

		// The method of the object's class (or its bases) exported for the selector: [Export], [Action],
		// or the setter of an exported property ("setName:")
		public static MethodInfo FindMethod (Type type, string selector)
		{
			for (var t = type; t != null; t = t.BaseType) {
				foreach (var m in t.GetMethods (AllMembers | BindingFlags.DeclaredOnly)) {
					var e = m.GetCustomAttribute<ExportAttribute> (false);
					if (e != null && e.Selector == selector)
						return m;
				}
				foreach (var p in t.GetProperties (AllMembers | BindingFlags.DeclaredOnly)) {
					var e = p.GetCustomAttribute<ExportAttribute> (false);
					if (e == null || p.SetMethod == null)
						continue;
					if (selector == "set" + char.ToUpperInvariant (e.Selector[0]) + e.Selector.Substring (1) + ":")
						return p.SetMethod;
				}
			}
			return null;
		}

		// The properties that a nib connects ([Outlet])
		public static IEnumerable<PropertyInfo> GetOutlets (Type type)
		{
			for (var t = type; t != null; t = t.BaseType) {
				foreach (var p in t.GetProperties (AllMembers | BindingFlags.DeclaredOnly)) {
					if (p.GetCustomAttribute<OutletAttribute> (false) != null)
						yield return p;
				}
			}
		}
	}
}

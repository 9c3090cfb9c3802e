// Replaces part of Xamarin.Mac's ObjCRuntime (stand-in of the Apple APIs): Selector, and the lookups the Objective-C
// runtime does for the host: the class registered under a name, and the method exported for a selector.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
	}

	static class Runtime
	{
		const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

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

// Replaces part of MonoDevelop.MacInterop (outside code): the Carbon calls for a global hot key. The stand-in keeps
// the installed event handlers and registered hot keys; PressHotKey is the user pressing keys anywhere on the system,
// which sends a hot-key-pressed event to the handlers of the application's event target.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MonoDevelop.MacInterop
{
	public enum VirtualKeycode
	{
		C = 8,
	}

	[Flags]
	public enum HotKeyModifiers : uint
	{
		cmdKey = 1 << 8,
		shiftKey = 1 << 9,
	}

	public enum CarbonEventHandlerStatus
	{
		Handled = 0,
		NotHandled = -9874,
	}

	public enum CarbonEventClass : uint
	{
		Keyboard = 0x6b657962, // 'keyb'
	}

	public delegate CarbonEventHandlerStatus EventDelegate (IntPtr callRef, IntPtr eventRef, IntPtr userData);

	public struct CarbonEventTypeSpec
	{
		public CarbonEventClass EventClass;
		public uint EventKind;

		public CarbonEventTypeSpec (CarbonEventClass eventClass, uint eventKind)
		{
			EventClass = eventClass;
			EventKind = eventKind;
		}
	}

	public struct OSType
	{
		public int Value;

		public OSType (string fourcc)
		{
			Value = fourcc.Aggregate (0, (v, c) => (v << 8) | (byte)c);
		}
	}

	public struct EventHotKeyID
	{
		public OSType signature;
		public uint id;
	}

	public static class Carbon
	{
		const uint HotKeyPressedKind = 5;
		static readonly IntPtr ApplicationEventTarget = new IntPtr (1);

		class HotKey
		{
			public VirtualKeycode Key;
			public HotKeyModifiers Modifiers;
			public EventHotKeyID Id;
			public IntPtr Target;
		}

		static readonly List<KeyValuePair<CarbonEventTypeSpec, EventDelegate>> handlers = new List<KeyValuePair<CarbonEventTypeSpec, EventDelegate>> ();
		static readonly Dictionary<IntPtr, HotKey> hotKeys = new Dictionary<IntPtr, HotKey> ();
		static int lastRef;

		// A new application process has none
		internal static void Reset ()
		{
			lock (handlers)
				handlers.Clear ();
			lock (hotKeys)
				hotKeys.Clear ();
		}

		public static IntPtr GetApplicationEventTarget ()
		{
			return ApplicationEventTarget;
		}

		// Returns the handler's reference
		public static IntPtr InstallApplicationEventHandler (EventDelegate eventHandler, CarbonEventTypeSpec eventType)
		{
			lock (handlers)
				handlers.Add (new KeyValuePair<CarbonEventTypeSpec, EventDelegate> (eventType, eventHandler));
			return new IntPtr (++lastRef);
		}

		// Returns the hot key's reference
		public static IntPtr RegisterEventHotKey (VirtualKeycode hotKeyCode, HotKeyModifiers hotKeyModifiers, EventHotKeyID hotKeyID, IntPtr target)
		{
			var r = new IntPtr (++lastRef);
			lock (hotKeys)
				hotKeys[r] = new HotKey { Key = hotKeyCode, Modifiers = hotKeyModifiers, Id = hotKeyID, Target = target };
			return r;
		}

		public static void UnregisterEventHotKey (IntPtr hotKey)
		{
			lock (hotKeys)
				hotKeys.Remove (hotKey);
		}

		// The user presses the keys: if they are a registered hot key, its target's hot-key handlers get the event.
		// Returns whether a handler handled it.
		public static bool PressHotKey (VirtualKeycode key, HotKeyModifiers modifiers)
		{
			bool registered;
			lock (hotKeys)
				registered = hotKeys.Values.Any (h => h.Key == key && h.Modifiers == modifiers && h.Target == ApplicationEventTarget);
			if (!registered)
				return false;
			List<EventDelegate> targets;
			lock (handlers)
				targets = handlers.Where (h => h.Key.EventClass == CarbonEventClass.Keyboard && h.Key.EventKind == HotKeyPressedKind).Select (h => h.Value).ToList ();
			return targets.Any (h => h (IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == CarbonEventHandlerStatus.Handled);
		}
	}
}

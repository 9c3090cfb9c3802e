// Replaces part of Xamarin.Mac's Foundation (stand-in of the Apple APIs): only the types and members the Mac
// front-end calls, doing plainly what Foundation does. NSUserDefaults is a key/value store kept in a file;
// NSBundle.MainBundle is the folder of the program's resources; NSRunLoop.Main runs what is posted to the main thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using ObjCRuntime;

namespace Foundation
{
	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public string Name { get; private set; }

		public RegisterAttribute (string name)
		{
			Name = name;
		}
	}

	[AttributeUsage (AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
	public class ExportAttribute : Attribute
	{
		public string Selector { get; private set; }

		public ExportAttribute (string selector)
		{
			Selector = selector;
		}
	}

	[AttributeUsage (AttributeTargets.Method)]
	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute (string selector) : base (selector)
		{
		}
	}

	[AttributeUsage (AttributeTargets.Property)]
	public class OutletAttribute : Attribute
	{
	}

	public class NSObject : IDisposable
	{
		static long lastHandle;

		public IntPtr Handle { get; private set; }
		public IntPtr SuperHandle { get { return Handle; } }

		public NSObject ()
		{
			Handle = AllocHandle ();
			Runtime.Register (this);
		}

		public NSObject (IntPtr handle)
		{
			Handle = handle;
			Runtime.Register (this);
		}

		/// <summary>
		/// The coder is ignored and nothing is decoded from it, unlike Foundation's initWithCoder:,
		/// which restores the object's archived state.
		/// </summary>
		public NSObject (NSCoder coder) : this ()
		{
		}

		// What the runtime does on alloc: a new object identity
		internal static IntPtr AllocHandle ()
		{
			return new IntPtr (Interlocked.Increment (ref lastHandle));
		}

		public void BeginInvokeOnMainThread (Action action)
		{
			NSRunLoop.Main.Post (action, 0);
		}

		public virtual bool RespondsToSelector (Selector sel)
		{
			return Runtime.FindMethod (GetType (), sel.Name) != null;
		}

		public void Dispose ()
		{
			Dispose (true);
		}

		protected virtual void Dispose (bool disposing)
		{
		}
	}

	public class NSCoder : NSObject
	{
	}

	public enum NSStringEncoding : ulong
	{
		UTF8 = 4,
	}

	public class NSString : NSObject
	{
		readonly string value;

		public NSString (string str)
		{
			value = str;
		}

		// nil when the bytes are not text in the encoding
		public static NSString FromData (NSData data, NSStringEncoding encoding)
		{
			// The encoding argument is ignored and the bytes are always decoded as strict UTF-8,
			// so invalid UTF-8 gives null; Foundation decodes with whichever encoding is passed.
			try {
				return new NSString (new UTF8Encoding (false, true).GetString (data.ToArray ()));
			} catch (DecoderFallbackException) {
				return null;
			}
		}

		public static explicit operator NSString (string str)
		{
			return str == null ? null : new NSString (str);
		}

		public static implicit operator string (NSString str)
		{
			return str == null ? null : str.value;
		}

		public override string ToString ()
		{
			return value;
		}

		public override bool Equals (object obj)
		{
			var s = obj as NSString;
			return s != null && s.value == value;
		}

		public override int GetHashCode ()
		{
			return value == null ? 0 : value.GetHashCode ();
		}
	}

	public class NSNumber : NSObject
	{
		public int Int32Value { get; private set; }

		public static NSNumber FromInt32 (int value)
		{
			return new NSNumber { Int32Value = value };
		}

		public override bool Equals (object obj)
		{
			var n = obj as NSNumber;
			return n != null && n.Int32Value == Int32Value;
		}

		public override int GetHashCode ()
		{
			return Int32Value;
		}
	}

	public class NSData : NSObject
	{
		byte[] bytes = new byte[0];

		public nint Length { get { return bytes.Length; } }

		public static NSData FromString (string s, NSStringEncoding encoding)
		{
			// The encoding argument is ignored and the text is always written as UTF-8 without a
			// byte order mark; Foundation encodes with the requested encoding.
			return FromArray (new UTF8Encoding (false).GetBytes (s));
		}

		public static NSData FromArray (byte[] buffer)
		{
			return new NSData { bytes = (byte[])buffer.Clone () };
		}

		public byte[] ToArray ()
		{
			return (byte[])bytes.Clone ();
		}
	}

	public class NSError : NSObject
	{
		public NSString Domain { get; private set; }
		public nint Code { get; private set; }

		public NSError (NSString domain, nint code)
		{
			Domain = domain;
			Code = code;
		}

		public override string ToString ()
		{
			return Domain + " error " + Code;
		}
	}

	public class NSUrl : NSObject
	{
		public string Path { get; private set; }

		public static NSUrl FromFilename (string path)
		{
			return new NSUrl { Path = System.IO.Path.GetFullPath (path) };
		}

		public override string ToString ()
		{
			return "file://" + Path;
		}
	}

	public class NSNotification : NSObject
	{
		public string Name { get; private set; }
		public NSObject Object { get; private set; }

		public static NSNotification FromName (string name, NSObject obj)
		{
			return new NSNotification { Name = name, Object = obj };
		}
	}

	public struct NSRange
	{
		public static readonly nint NotFound = nint.MaxValue;

		public nint Location;
		public nint Length;

		public NSRange (nint location, nint length)
		{
			Location = location;
			Length = length;
		}

		public override string ToString ()
		{
			return string.Format ("[Location={0}, Length={1}]", Location, Length);
		}
	}

	public class NSValue : NSObject
	{
		public NSRange RangeValue { get; private set; }

		public static NSValue FromRange (NSRange range)
		{
			return new NSValue { RangeValue = range };
		}
	}

	public class NSDictionary : NSObject
	{
		protected readonly Dictionary<NSObject, NSObject> values = new Dictionary<NSObject, NSObject> ();

		public NSDictionary ()
		{
		}

		public NSDictionary (NSDictionary other)
		{
			foreach (var kv in other.values)
				values[kv.Key] = kv.Value;
		}

		public NSObject this[NSObject key] {
			get {
				NSObject v;
				return values.TryGetValue (key, out v) ? v : null;
			}
		}

		public NSObject[] Keys { get { return values.Keys.ToArray (); } }
	}

	public class NSMutableDictionary : NSDictionary
	{
		public NSMutableDictionary ()
		{
		}

		public NSMutableDictionary (NSDictionary other) : base (other)
		{
		}

		public new NSObject this[NSObject key] {
			get { return base[key]; }
			set {
				if (value == null)
					values.Remove (key);
				else
					values[key] = value;
			}
		}

		public void Remove (NSObject key)
		{
			values.Remove (key);
		}
	}

	// A text with attributes on each character
	public class NSAttributedString : NSObject
	{
		static readonly NSDictionary NoAttributes = new NSDictionary ();

		protected readonly StringBuilder text = new StringBuilder ();
		protected readonly List<NSDictionary> attributes = new List<NSDictionary> ();

		public NSAttributedString ()
		{
		}

		public NSAttributedString (string str)
		{
			text.Append (str);
			attributes.AddRange (Enumerable.Repeat (NoAttributes, str.Length));
		}

		public string Value { get { return text.ToString (); } }

		public nint Length { get { return text.Length; } }

		// The attributes of the character at location, and the run of characters around it that have the same
		public NSDictionary GetAttributes (nint location, out NSRange effectiveRange)
		{
			var i = (int)location;
			var a = attributes[i];
			var start = i;
			while (start > 0 && attributes[start - 1] == a)
				start--;
			var end = i + 1;
			while (end < attributes.Count && attributes[end] == a)
				end++;
			effectiveRange = new NSRange (start, end - start);
			return a;
		}

		protected NSDictionary AttributesForInsertion (NSRange range)
		{
			if (attributes.Count == 0)
				return NoAttributes;
			if (range.Length > 0)
				return attributes[(int)range.Location];
			return attributes[Math.Max (0, Math.Min ((int)range.Location - 1, attributes.Count - 1))];
		}

		protected void CheckRange (NSRange range)
		{
			// Out-of-range positions throw ArgumentOutOfRangeException here, where Foundation
			// raises NSRangeException.
			if (range.Location < 0 || range.Length < 0 || range.Location + range.Length > text.Length)
				throw new ArgumentOutOfRangeException ("range", range + " is outside the text of length " + text.Length);
		}
	}

	public class NSMutableAttributedString : NSAttributedString
	{
		public NSMutableAttributedString ()
		{
		}

		public NSMutableAttributedString (string str) : base (str)
		{
		}

		public void SetString (NSAttributedString attrString)
		{
			var oldLength = text.Length;
			text.Clear ();
			text.Append (attrString.Value);
			attributes.Clear ();
			for (var i = 0; i < attrString.Length; ) {
				NSRange r;
				var a = attrString.GetAttributes (i, out r);
				attributes.AddRange (Enumerable.Repeat (a, (int)(r.Location + r.Length) - i));
				i = (int)(r.Location + r.Length);
			}
			CharactersEdited (new NSRange (0, oldLength), text.Length);
		}

		// The new characters take the attributes of the first replaced character (or of the one before)
		public void Replace (NSRange range, string newValue)
		{
			CheckRange (range);
			var a = AttributesForInsertion (range);
			text.Remove ((int)range.Location, (int)range.Length);
			text.Insert ((int)range.Location, newValue);
			attributes.RemoveRange ((int)range.Location, (int)range.Length);
			attributes.InsertRange ((int)range.Location, Enumerable.Repeat (a, newValue.Length));
			CharactersEdited (range, newValue.Length);
		}

		public void AddAttributes (NSDictionary attrs, NSRange range)
		{
			CheckRange (range);
			var merged = new Dictionary<NSDictionary, NSDictionary> ();
			for (var i = (int)range.Location; i < range.Location + range.Length; i++) {
				NSDictionary m;
				if (!merged.TryGetValue (attributes[i], out m)) {
					var d = new NSMutableDictionary (attributes[i]);
					foreach (var k in attrs.Keys)
						d[k] = attrs[k];
					m = d;
					merged[attributes[i]] = m;
				}
				attributes[i] = m;
			}
		}

		public void SetAttributes (NSDictionary attrs, NSRange range)
		{
			CheckRange (range);
			var copy = new NSDictionary (attrs);
			for (var i = (int)range.Location; i < range.Location + range.Length; i++)
				attributes[i] = copy;
		}

		public void RemoveAttribute (string name, NSRange range)
		{
			CheckRange (range);
			var key = new NSString (name);
			var removed = new Dictionary<NSDictionary, NSDictionary> ();
			for (var i = (int)range.Location; i < range.Location + range.Length; i++) {
				NSDictionary m;
				if (!removed.TryGetValue (attributes[i], out m)) {
					var d = new NSMutableDictionary (attributes[i]);
					d.Remove (key);
					m = d;
					removed[attributes[i]] = m;
				}
				attributes[i] = m;
			}
		}

		/// <summary>
		/// Editing is not batched in this stub, so BeginEditing and EndEditing do nothing, and each
		/// change is reported at once through CharactersEdited.
		/// </summary>
		public void BeginEditing ()
		{
		}

		public void EndEditing ()
		{
		}

		// The characters in range (of the old text) were replaced by newLength others
		protected virtual void CharactersEdited (NSRange range, int newLength)
		{
		}
	}

	public class NSLocale : NSObject
	{
		public string LocaleIdentifier { get; private set; }

		public static NSLocale CurrentLocale {
			get { return new NSLocale { LocaleIdentifier = CultureInfo.CurrentCulture.Name.Replace ('-', '_') }; }
		}
	}

	public class NSDate : NSObject
	{
		internal DateTime Time { get; private set; }

		public static NSDate Now { get { return new NSDate { Time = DateTime.UtcNow }; } }

		public static NSDate FromTimeIntervalSinceNow (double secs)
		{
			return new NSDate { Time = DateTime.UtcNow.AddSeconds (secs) };
		}
	}

	public class NSTimer : NSObject
	{
		public static NSTimer CreateScheduledTimer (double seconds, Action<NSTimer> action)
		{
			var t = new NSTimer ();
			NSRunLoop.Main.Post (() => action (t), seconds);
			return t;
		}
	}

	// The main thread's loop: runs the work posted to it (BeginInvokeOnMainThread, timers) when it is due
	public class NSRunLoop : NSObject
	{
		class Work
		{
			public DateTime Due;
			public Action Action;
		}

		readonly List<Work> queue = new List<Work> ();

		public static NSRunLoop Main { get; internal set; } = new NSRunLoop ();

		internal void Post (Action action, double delaySeconds)
		{
			lock (queue)
				queue.Add (new Work { Due = DateTime.UtcNow.AddSeconds (delaySeconds), Action = action });
		}

		// Runs the posted work that falls due before the limit, in order, and returns when none is left before it
		public void RunUntil (NSDate limit)
		{
			while (true) {
				Work next;
				lock (queue) {
					next = queue.Where (w => w.Due <= limit.Time).OrderBy (w => w.Due).FirstOrDefault ();
					if (next == null)
						return;
					queue.Remove (next);
				}
				var wait = next.Due - DateTime.UtcNow;
				if (wait > TimeSpan.Zero)
					Thread.Sleep (wait);
				next.Action ();
			}
		}
	}

	public class NSUndoManager : NSObject
	{
		/// <summary>
		/// This stub's undo manager records no actions at all, so there is nothing to clear;
		/// Foundation's RemoveAllActions empties both the undo stack and the redo stack.
		/// </summary>
		public void RemoveAllActions ()
		{
		}
	}

	// The user's defaults, kept as text in <application data>/Calca.Mac/NSUserDefaults.json
	public class NSUserDefaults : NSObject
	{
		static NSUserDefaults standard;

		readonly string path;
		readonly Dictionary<string, string> values;

		NSUserDefaults (string path)
		{
			this.path = path;
			values = File.Exists (path)
				? JsonSerializer.Deserialize<Dictionary<string, string>> (File.ReadAllText (path))
				: new Dictionary<string, string> ();
		}

		public static NSUserDefaults StandardUserDefaults {
			get {
				lock (typeof (NSUserDefaults)) {
					if (standard == null) {
						var folder = Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
						standard = new NSUserDefaults (Path.Combine (folder, "Calca.Mac", "NSUserDefaults.json"));
					}
					return standard;
				}
			}
		}

		// Writes the shared defaults and lets them go: the next use reads them again
		public static void ResetStandardUserDefaults ()
		{
			lock (typeof (NSUserDefaults)) {
				if (standard != null)
					standard.Synchronize ();
				standard = null;
			}
		}

		public string StringForKey (string key)
		{
			lock (values) {
				string v;
				return values.TryGetValue (key, out v) ? v : null;
			}
		}

		public nint IntForKey (string key)
		{
			long v;
			return long.TryParse (StringForKey (key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? (nint)v : 0;
		}

		public float FloatForKey (string key)
		{
			float v;
			return float.TryParse (StringForKey (key), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
		}

		public bool BoolForKey (string key)
		{
			return StringForKey (key) == "1";
		}

		public void SetString (string value, string key)
		{
			lock (values) {
				if (value == null)
					values.Remove (key);
				else
					values[key] = value;
			}
		}

		public void SetInt (nint value, string key)
		{
			SetString (((long)value).ToString (CultureInfo.InvariantCulture), key);
		}

		public void SetFloat (float value, string key)
		{
			SetString (value.ToString ("R", CultureInfo.InvariantCulture), key);
		}

		public void SetBool (bool value, string key)
		{
			SetString (value ? "1" : "0", key);
		}

		/// <summary>
		/// Unlike Foundation, where synchronize returns false when saving fails, this stub always
		/// returns true, and a failed file write throws from File.WriteAllText instead.
		/// </summary>
		public bool Synchronize ()
		{
			string json;
			lock (values)
				json = JsonSerializer.Serialize (values);
			lock (this) {
				Directory.CreateDirectory (Path.GetDirectoryName (path));
				File.WriteAllText (path, json);
			}
			return true;
		}
	}

	public class NSBundle : NSObject
	{
		public string ResourcePath { get; private set; }

		// The program's bundle: its resources are in the Resources folder beside it
		public static NSBundle MainBundle {
			get { return new NSBundle { ResourcePath = Path.Combine (AppContext.BaseDirectory, "Resources") }; }
		}

		// The path of the resource file, or null when there is none
		public string PathForResource (string name, string ofType)
		{
			var file = string.IsNullOrEmpty (ofType) ? name : name + "." + ofType;
			var p = Path.Combine (ResourcePath, file);
			return File.Exists (p) ? p : null;
		}
	}
}

/*
 * Exposes the app's persistent settings as typed properties over NSUserDefaults. Each property
 * reads or writes one key named after it, and every setter synchronizes right away.
 */
using System;
using Praeclarum;

using Foundation;

namespace Calca.Mac
{
	public class Settings : ISettings
	{
		/// <summary>
		/// CurrencyUpdateTime is stored as whole seconds since this epoch, so fractions are cut
		/// off. A missing key reads as 0, meaning the epoch itself.
		/// </summary>
		static readonly DateTime Epoch = new DateTime (1970, 1, 1);

		NSUserDefaults d;

		public static Settings Shared { get; set; }
		
		public Settings (NSUserDefaults defaults)
		{
			if (defaults == null)
				throw new ArgumentNullException ("defaults");
			this.d = defaults;
		}

		public bool QuickEntryHotKeyDisabled {
			get { return d.BoolForKey ("QuickEntryHotKeyDisabled"); }
			set {
				d.SetBool (value, "QuickEntryHotKeyDisabled");
				d.Synchronize ();
			}
		}

		public string QuickEntryHotKeyCode {
			get { return d.StringForKey ("QuickEntryHotKeyCode"); }
			set {
				d.SetString (value, "QuickEntryHotKeyCode");
				d.Synchronize ();
			}
		}
		public DateTime CurrencyUpdateTime {
			get {
				var i = d.IntForKey ("CurrencyUpdateTime");
				return Epoch + TimeSpan.FromSeconds (i);
			}
			set {
				var i = (int)(value - Epoch).TotalSeconds;
				d.SetInt (i, "CurrencyUpdateTime");
				d.Synchronize ();
			}
		}
		public string CurrencyData {
			get { return d.StringForKey ("CurrencyData"); }
			set {
				d.SetString (value, "CurrencyData");
				d.Synchronize ();
			}
		}
		public int RunCount {
			get { return (int)d.IntForKey ("RunCount"); }
			set {
				d.SetInt (value, "RunCount");
				d.Synchronize ();
			}
		}
		/// <summary>
		/// True only while RunCount is exactly 1, which is the launch that first increments it.
		/// </summary>
		public bool FirstRun { get { return RunCount == 1; } }
	}
}

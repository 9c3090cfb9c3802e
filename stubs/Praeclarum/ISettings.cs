// Replaces part of the Praeclarum library: ISettings, the app settings that keep the currency rates.
using System;

namespace Praeclarum
{
	public interface ISettings
	{
		string CurrencyData { get; set; }
		DateTime CurrencyUpdateTime { get; set; }
	}
}

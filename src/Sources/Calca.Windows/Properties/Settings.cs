/*
 * Declares the user-scoped settings with their defaults and exposes one shared synchronized
 * instance as Default. Values are read and written through the base indexer by property name, and
 * they persist only when Save is called.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;

namespace Calca.Windows.Properties
{
  // The user's settings, kept across runs (in the user's application data).
  sealed class Settings : ApplicationSettingsBase
  {
    /// <summary>
    /// Synchronized wraps the instance so that access from several threads is serialized.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting]
    [DefaultSettingValue("0, 0")]
    public Size WindowSize
    {
      get { return (Size)this["WindowSize"]; }
      set { this["WindowSize"] = value; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public int RunCount
    {
      get { return (int)this["RunCount"]; }
      set { this["RunCount"] = value; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("4")]
    public int Precision
    {
      get { return (int)this["Precision"]; }
      set { this["Precision"] = value; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("1")]
    public float FontScale
    {
      get { return (float)this["FontScale"]; }
      set { this["FontScale"] = value; }
    }

    /// <summary>
    /// No default value is declared, so RecentFiles can be null until it is first set;
    /// MostRecentlyUsed.Files checks for that.
    /// </summary>
    [UserScopedSetting]
    public StringCollection RecentFiles
    {
      get { return (StringCollection)this["RecentFiles"]; }
      set { this["RecentFiles"] = value; }
    }
  }
}

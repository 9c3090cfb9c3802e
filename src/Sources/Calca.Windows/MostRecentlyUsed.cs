/*
 * Keeps the recent-file list in the RecentFiles setting. Add moves a path to the front, drops any
 * earlier copy and caps the list at ten. Remove drops every copy. Each change saves the settings
 * immediately.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Calca.Windows
{
  // The recently opened files, newest first, kept across runs in the settings.
  class MostRecentlyUsed
  {
    const int MaxCount = 10;

    public IEnumerable<string> Files
    {
      get
      {
        var files = Properties.Settings.Default.RecentFiles;
        return files == null ? Enumerable.Empty<string>() : files.Cast<string>().ToList();
      }
    }

    public void Add(string path)
    {
      // Keeping at most MaxCount - 1 other paths before inserting the new one holds the total to
      // MaxCount.
      var files = Files.Where(f => f != path).Take(MaxCount - 1).ToList();
      files.Insert(0, path);
      Save(files);
    }

    public void Remove(string path)
    {
      Save(Files.Where(f => f != path));
    }

    static void Save(IEnumerable<string> files)
    {
      var collection = new StringCollection();
      collection.AddRange(files.ToArray());
      Properties.Settings.Default.RecentFiles = collection;
      Properties.Settings.Default.Save();
    }
  }
}

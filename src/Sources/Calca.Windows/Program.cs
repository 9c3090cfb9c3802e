using System;
using System.Windows.Forms;

namespace Calca.Windows
{
  static class Program
  {
    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(Start());
    }

    // Counts the run (the first one opens the Introduction) and makes the window
    internal static DocumentForm Start()
    {
      Properties.Settings.Default.RunCount++;
      Properties.Settings.Default.Save();
      return new DocumentForm();
    }
  }
}

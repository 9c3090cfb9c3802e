/*
 * Checks that a first run (Ui.Start resets RunCount to 0) opens the introduction and titles the
 * window after it.
 */
using System.Linq;
using Xunit;

namespace Calca.Windows.Tests
{
  public class StartTests
  {
    [Fact]
    public void FirstRunOpensTheIntroduction()
    {
      var form = Ui.Start();
      try
      {
        Assert.Equal("Calca Introduction.calca - Calca", form.Text);
        Assert.StartsWith("# Calca Introduction", Ui.Canvas(form).Text);
      }
      finally
      {
        Ui.Close(form);
      }
    }
  }
}

/*
 * Builds a fixed-size modal about box showing the application name, the version of the assembly
 * holding this form and a one-line description, closed by a single OK button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Calca.Windows
{
  // The about box
  class AboutForm : Form
  {
    public AboutForm()
    {
      Text = "About Calca";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      ClientSize = new Size(360, 160);

      var title = new Label
      {
        Text = "Calca",
        Font = new Font(Font.FontFamily, 18, FontStyle.Bold),
        AutoSize = true,
        Location = new Point(20, 20),
      };
      // The version is read from the assembly that defines this form, so the dialog shows whatever
      // version that assembly was built with.
      var version = GetType().Assembly.GetName().Version;
      var description = new Label
      {
        Text = "Version " + version + "\nA notebook calculator: prose and math in one document.",
        AutoSize = true,
        Location = new Point(22, 64),
      };
      var ok = new Button
      {
        Text = "OK",
        DialogResult = DialogResult.OK,
        Location = new Point(260, 118),
      };
      Controls.Add(title);
      Controls.Add(description);
      Controls.Add(ok);
      // With OK as both the accept and the cancel button, Enter and Escape each close the dialog
      // with DialogResult.OK.
      AcceptButton = ok;
      CancelButton = ok;
    }
  }
}

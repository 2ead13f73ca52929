/*
 * Defines a borderless 320 by 120 form, centred on screen and kept out of the taskbar, whose
 * single label fills it with WWL3 in bold 36-point type.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WWL3
{
    public class Logo : Form
    {
        public Logo()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 120);
            Label name = new Label();
            name.Dock = DockStyle.Fill;
            name.Font = new Font(Font.FontFamily, 36F, FontStyle.Bold);
            name.Text = "WWL3";
            name.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(name);
        }
    }
}

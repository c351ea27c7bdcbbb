using System.Windows.Forms;

namespace Bramezo.Trip.TripSql.Install
{
    /// <summary>
    /// A message box that stays on top of the other windows, so the installer's own window can't
    /// hide it.
    /// </summary>
    static class TopMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            using (Form owner = new Form())
            {
                owner.TopMost = true;
                return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
            }
        }
    }
}

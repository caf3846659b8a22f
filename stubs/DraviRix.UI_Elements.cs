// Stand-in for the driver's dialogs (DraviRix.UI_Elements): the interface selection is a plain list.
using System.Windows.Forms;
using DraviRix.Dali;

namespace DraviRix.UI_Elements
{
    public static class Dialogs
    {
        /// <summary>Lists the interface that is open (none without one); OK opens the chosen one as the bus.</summary>
        public static DialogResult DaliSelectionDialog(string settingsFile, ref IDali dali)
        {
            using (var form = new Form { Text = "DALI interface", Width = 300, Height = 200 })
            {
                var list = new ListBox { Dock = DockStyle.Fill };
                if (dali != null)
                    list.Items.Add(dali.ResourceDescription);
                var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                form.Controls.Add(list);
                form.Controls.Add(ok);
                form.AcceptButton = ok;

                var result = form.ShowDialog();
                if (result == DialogResult.OK && list.SelectedItem != null)
                    dali = DaliFactory.Instance.GetIDali((string)list.SelectedItem);
                return result == DialogResult.OK && list.SelectedItem != null ? DialogResult.OK : DialogResult.Cancel;
            }
        }
    }
}

// Stand-in for System.Security.Cryptography.X509Certificates.X509Certificate2UI, whose
// SelectFromCollection throws NotImplementedException under Mono. Compiled into ValvaRo only off
// Windows: a small Windows Forms dialog listing the certificates (subject, issuer, valid to) with
// OK and Cancel; it returns the chosen certificate, or an empty collection.
using System.Drawing;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        /// <summary>
        /// The hwndParent argument is ignored in this stub. The dialog is centered on screen and
        /// kept topmost, whereas the .NET Framework class uses that handle as the dialog's owner
        /// window.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            using (Form form = new Form { Text = title, ClientSize = new Size(640, 300), StartPosition = FormStartPosition.CenterScreen, TopMost = true })
            {
                Label label = new Label { Text = message, Dock = DockStyle.Top, Height = 30 };
                ListView list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection, Dock = DockStyle.Fill, HideSelection = false };
                list.Columns.Add("Chủ thể", 250);
                list.Columns.Add("Nhà cung cấp", 250);
                list.Columns.Add("Hiệu lực đến", 120);
                foreach (X509Certificate2 certificate in certificates)
                {
                    list.Items.Add(new ListViewItem(new[] { certificate.GetNameInfo(X509NameType.SimpleName, false), certificate.GetNameInfo(X509NameType.SimpleName, true), certificate.NotAfter.ToString("dd/MM/yyyy") }) { Tag = certificate });
                }
                if (list.Items.Count > 0)
                {
                    list.Items[0].Selected = true;
                }
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
                Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 32 };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                form.Controls.Add(list);
                form.Controls.Add(label);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                X509Certificate2Collection selected = new X509Certificate2Collection();
                if (form.ShowDialog() == DialogResult.OK)
                {
                    foreach (ListViewItem item in list.SelectedItems)
                    {
                        selected.Add((X509Certificate2)item.Tag);
                    }
                }
                return selected;
            }
        }
    }
}

/*
 * Shows a small Windows Forms dialog that asks whether Temple data should also be deleted. It then
 * calls Uninstaller.Remove on the given root with profile cleanup turned on.
 */
using System;
using System.Windows.Forms;

class UninstallWindow : Form
{
    private CheckBox deleteData;
    private Button uninstall;

    public UninstallWindow(string root)
    {
        deleteData = new CheckBox() { Text = "Also permanently remove my Temple data and identity", Dock = DockStyle.Top, Height = 55, Checked = false };
        uninstall = new Button() { Text = "Uninstall Ixdaro", Dock = DockStyle.Top, Height = 45 };
        Text = "Uninstall Ixdaro";
        Width = 560; Height = 230;
        StartPosition = FormStartPosition.CenterScreen;
        // Controls docked to the top that are added later sit above earlier ones, so the label
        // appears first, then the checkbox, then the button.
        Controls.Add(uninstall); Controls.Add(deleteData);
        Controls.Add(new Label() { Dock = DockStyle.Top, Height = 75, Padding = new Padding(12), Text = "Close Ixdaro before continuing.\nYour Temple data and identity are retained unless you select removal." });
        uninstall.Click += (s,e) => {
            // The extra confirmation appears only when data removal is ticked, and answering No
            // returns before anything is removed.
            if (deleteData.Checked && MessageBox.Show("Permanently remove this Temple and its identity? Retain an encrypted backup before removing data.", "Remove Temple data", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Validation failures from Remove arrive as exceptions and are shown as an error, and
            // the window stays open for another attempt.
            try { Uninstaller.Remove(root, deleteData.Checked, true); MessageBox.Show(deleteData.Checked ? "Ixdaro and Temple data removed." : "Ixdaro removed. Your Temple data and identity were retained.", "Ixdaro"); Close(); } catch(Exception ex) { MessageBox.Show(ex.Message, "Uninstall unavailable", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
    }
}

/*
 * Builds a two-column form of labelled proxy fields in code. The controls are public fields so
 * that ProxyCfg.GetProxySettings can fill them and the example can read them back.
 */
using System.Windows.Forms;

namespace ElviTixExample
{
    /// <summary>
    /// The proxy settings form that ProxyCfg.GetProxySettings fills; it finds the controls by their
    /// public field names.
    /// </summary>
    public class ProxyForm : Form
    {
        public CheckBox chkNoProxy = new CheckBox { Text = "Use a proxy server", AutoSize = true };
        public TextBox txtProxyAddr = new TextBox();
        public TextBox txtProxyPort = new TextBox();
        public CheckBox chkBypass = new CheckBox { Text = "Bypass for local addresses", AutoSize = true };
        public TextBox txtBypass = new TextBox();
        public TextBox txtUser = new TextBox();
        public TextBox txtPassword = new TextBox { UseSystemPasswordChar = true };
        public TextBox txtDomain = new TextBox();

        public ProxyForm()
        {
            Text = "Proxy settings";
            // With two columns, controls fill the cells in the order they are added, so each
            // AddRow puts its label left and its control right. The check boxes span both columns
            // to take a row of their own, and adding a control out of its pair would shift every
            // later row.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
            layout.Controls.Add(chkNoProxy);
            layout.SetColumnSpan(chkNoProxy, 2);
            AddRow(layout, "Address", txtProxyAddr);
            AddRow(layout, "Port", txtProxyPort);
            layout.Controls.Add(chkBypass);
            layout.SetColumnSpan(chkBypass, 2);
            AddRow(layout, "Bypass list", txtBypass);
            AddRow(layout, "User", txtUser);
            AddRow(layout, "Password", txtPassword);
            AddRow(layout, "Domain", txtDomain);
            Controls.Add(layout);
            AutoSize = true;
        }

        private static void AddRow(TableLayoutPanel layout, string label, Control control)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true });
            layout.Controls.Add(control);
        }
    }
}

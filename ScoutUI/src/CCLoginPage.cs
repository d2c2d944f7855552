/*
 * A fixed-size dialog, built in code, that collects a customer ID and a masked token. Sign in
 * accepts them only when neither is blank, stores the trimmed values and closes with OK.
 */
using System;
using System.Windows.Forms;
using ScoutUtil.Utils;

namespace ScoutUI
{
    /// <summary>
    /// Signs in to Obrotro Cloud for the cloud health check: the customer ID and an API bearer
    /// token go into GlobalContext. Closing the form without signing in gives DialogResult.Ignore.
    /// </summary>
    public class CCLoginPage : Form
    {
        private readonly TextBox customerIdBox = new TextBox { Left = 120, Top = 15, Width = 260 };
        private readonly TextBox tokenBox = new TextBox { Left = 120, Top = 45, Width = 260, UseSystemPasswordChar = true };

        public CCLoginPage()
        {
            Text = "Sign in to Obrotro Cloud";
            ClientSize = new System.Drawing.Size(400, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Controls.Add(new Label { Text = "Customer ID", Left = 10, Top = 18, Width = 100 });
            Controls.Add(customerIdBox);
            Controls.Add(new Label { Text = "Bearer token", Left = 10, Top = 48, Width = 100 });
            Controls.Add(tokenBox);
            Button signIn = new Button { Text = "Sign in", Left = 300, Top = 80, Width = 80 };
            signIn.Click += SignIn_Click;
            Controls.Add(signIn);
            // Pressing Enter in either box triggers Sign in.
            AcceptButton = signIn;
            // Runs on every close: any result but OK, such as from the title-bar close button,
            // becomes Ignore rather than Cancel.
            FormClosing += (s, e) => { if (DialogResult != DialogResult.OK) DialogResult = DialogResult.Ignore; };
        }

        private void SignIn_Click(object sender, EventArgs e)
        {
            // Whitespace-only input counts as missing; nothing is stored and the dialog stays
            // open.
            if (string.IsNullOrWhiteSpace(customerIdBox.Text) || string.IsNullOrWhiteSpace(tokenBox.Text))
            {
                MessageBox.Show(this, "Enter the customer ID and the bearer token.", Text);
                return;
            }
            GlobalContext.CustomerId = customerIdBox.Text.Trim();
            GlobalContext.BearerToken = tokenBox.Text.Trim();
            // Set before Close so the FormClosing handler keeps OK.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

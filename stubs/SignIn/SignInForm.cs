// Stand-in for the sign-in client: the small window where a person types e-mail, first and last name.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Auth0.OidcClient
{
    internal class SignInForm : Form
    {
        private readonly TextBox _email, _given, _family;
        private volatile bool _closeRequested;

        public SignInForm(string title)
        {
            Text = title;
            ClientSize = new Size(360, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            _email = AddBox("emailTextBox", "E-mail address", 15);
            _given = AddBox("givenNameTextBox", "First name", 55);
            _family = AddBox("familyNameTextBox", "Last name", 95);
            var button = new Button { Name = "signInButton", Text = "Sign in", Location = new Point(250, 140), Size = new Size(95, 30) };
            button.Click += (s, e) => SignIn();
            Controls.Add(button); AcceptButton = button;   // Enter signs in too
        }

        // Set when the person signs in; Email still null means the window was closed without signing in.
        internal string Email, GivenName, FamilyName;

        private TextBox AddBox(string name, string label, int top)
        {
            Controls.Add(new Label { Text = label, Location = new Point(15, top + 3), Size = new Size(110, 20) });
            var box = new TextBox { Name = name, Location = new Point(130, top), Size = new Size(215, 24) };
            Controls.Add(box); return box;
        }

        private void SignIn()
        {
            if (_email.Text.Trim().Length == 0) { _email.Focus(); return; }   // no e-mail: stay open
            Email = _email.Text.Trim();
            GivenName = _given.Text.Trim(); FamilyName = _family.Text.Trim();
            Close();
        }

        // Called from any thread (cancellation); a window not shown yet closes as soon as it is shown.
        internal void CloseSoon() { _closeRequested = true; try { if (IsHandleCreated) BeginInvoke((Action)Close); } catch (Exception) { } }

        protected override void OnShown(EventArgs e) { base.OnShown(e); if (_closeRequested) Close(); }
    }
}

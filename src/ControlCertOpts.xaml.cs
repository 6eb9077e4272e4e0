/*
 * Shows certificate install options: an optional password box, shown only when requested, and an
 * all-users check box. Callers read the choices back through the two getters.
 */
using System.Windows;
using System.Windows.Controls;

namespace lanvozo
{
    public partial class ControlCertOpts : UserControl
    {
        private bool _requestPassword;

        public ControlCertOpts(bool requestPassword)
        {
            InitializeComponent();

            _requestPassword = requestPassword;
            pwdBox.Focus();

            panelPassword.Visibility = requestPassword ? Visibility.Visible : Visibility.Collapsed;
        }

        public string getPassword()
        {
            // Returns null rather than an empty string when no password was requested, so callers
            // can tell the cases apart.
            return _requestPassword ? pwdBox.Password : null;
        }

        public bool getForMachine()
        {
            return chbAllUsers.IsChecked.Value;
        }
    }
}

/*
 * Focuses the password box once the control loads, and on every change copies the typed password
 * into a RevealedPassword TextBlock when the box's template provides one.
 */
using System.Windows;
using System.Windows.Controls;

namespace lanvozo
{
    public partial class ControlPfxPassword : UserControl
    {
        public ControlPfxPassword() => InitializeComponent();

        void onLoaded(object sender, RoutedEventArgs e) => password.Focus();

        void onPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (e.Source is PasswordBox box)
            {
                // A template without that named TextBlock is skipped, so the reveal stays
                // optional.
                if (box.Template.FindName("RevealedPassword", box) is TextBlock revealedPassword)
                {
                    revealedPassword.Text = box.Password;
                }
            }
        }
    }
}

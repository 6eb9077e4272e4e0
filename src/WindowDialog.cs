/*
 * A dialog window owned by another window, with replaceable content and optional positive and
 * negative buttons. While it is up, the owner is dimmed to 70% opacity. ShowDialog restores the
 * owner when the modal loop ends. The non-modal Show also disables the owner and relies on this
 * class's Close to undo both. The static helpers build a message, a yes/no question, or a progress
 * dialog the user cannot dismiss.
 */
using lanvozo.controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using lanvozo.Properties;
using R = lanvozo.Properties.ResourceStrings;

namespace lanvozo
{
    public partial class WindowDialog : Window
    {
        /// <summary>
        /// While this is true, onClosing cancels every close request, including the title bar's
        /// close button; only this class's Close clears it first.
        /// </summary>
        private bool _preventClosing = false;

        /// <summary>
        /// A width of zero or below keeps the window's default width.
        /// </summary>
        public WindowDialog(Window owner, int width = 0)
        {
            InitializeComponent();

            Closing += onClosing;
            Owner = owner;

            if (width > 0)
            {
                Width = width;
            }
        }

        private void onClosing(object sender, CancelEventArgs e)
        {
            if (_preventClosing)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The new keyword hides the Window members, so these wrappers run only when called through
        /// a WindowDialog reference, not through a Window variable.
        /// </summary>
        new public bool? ShowDialog()
        {
            Owner.Opacity = 0.7;
            var result = base.ShowDialog();
            Owner.Opacity = 1.0;

            return result;
        }

        new public void Show()
        {
            Owner.Opacity = 0.7;
            Owner.IsEnabled = false;

            base.Show();
        }

        new public void Close()
        {
            _preventClosing = false;
            base.Close();

            Owner.IsEnabled = true;
            Owner.Opacity = 1.0;
        }

        public void setTitle(string title)
        {
            Title = title;
        }

        public void setContent(UIElement content)
        {
            borderContent.Child = content;
        }

        public void setPositiveButton(string text)
        {
            panelButtons.Visibility = Visibility.Visible;

            btnPositive.Visibility = Visibility.Visible;
            btnPositive.Content = text;
        }

        public void setNegativeButton(string text)
        {
            panelButtons.Visibility = Visibility.Visible;

            btnNegative.Visibility = Visibility.Visible;
            btnNegative.Content = text;
        }

        public void setPreventClosing(bool preventClosing)
        {
            _preventClosing = preventClosing;
        }

        private void onClickPositive(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it, and ShowDialog
            // then returns this value.
            DialogResult = true;
        }

        private void onClickNegative(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // Static methods
        public static void showMessage(Window owner, string message, string title = null)
        {
            var dialog = new WindowDialog(owner);
            if (title != null)
            {
                dialog.setTitle(title);
            }

            dialog.setContent(new TextBlock { Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap, Text = message });
            dialog.setPositiveButton(R.btn_ok);
            dialog.ShowDialog();
        }

        public static bool showQuestion(Window owner, string question, string positiveButton, string negativeButton, string title = null)
        {
            var dialog = new WindowDialog(owner);
            if (title != null)
            {
                dialog.setTitle(title);
            }

            dialog.setContent(new TextBlock { Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap, Text = question });
            dialog.setPositiveButton(positiveButton);
            dialog.setNegativeButton(negativeButton);
            dialog.ShowDialog();

            // Anything other than the positive button, such as closing the window, counts as
            // false.
            return (dialog.DialogResult == true);
        }

        /// <summary>
        /// The dialog is returned non-modal and still open. The caller must call Close on the
        /// returned WindowDialog to dismiss it and re-enable the owner.
        /// </summary>
        public static WindowDialog showProgress(Window owner, string message, string title = null)
        {
            var dialog = new WindowDialog(owner);
            if (title != null)
            {
                dialog.setTitle(title);
            }

            dialog.setContent(new TextBlock { Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap, Text = message });
            dialog.setPreventClosing(true);
            dialog.Show();

            return dialog;
        }
    }
}

/*
 * Hosts the application shell: one content panel whose child is swapped between the welcome, order
 * list, order detail, help and system certificate views, plus title-bar buttons, a notifications
 * popup and an update indicator. Other controls navigate by calling the public methods. Most of
 * these build a fresh ControlOrderDetail carrying the requested action, while the order list and
 * certificate views are kept and reused. On startup it sets up language, starts an update check
 * without awaiting it, and picks the first screen depending on whether an API key is stored.
 * Command-line arguments are handled once content has rendered.
 */
using lanvozo.api;
using lanvozo.Properties;
using R = lanvozo.Properties.ResourceStrings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static lanvozo.ControlOrders;

namespace lanvozo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and reused each time the certificate view is shown, so
        /// its state persists between visits.
        /// </summary>
        private ControlCertificates _controlCertificates = null;
        /// <summary>
        /// Created lazily by showOrderList and reused after that; it stays null until the order
        /// list has been shown once.
        /// </summary>
        private ControlOrders _controlOrders = null;

        public MainWindow()
        {
            // Runs before InitializeComponent, so the language is set before the XAML content is
            // built.
            LangHelper.init();

            InitializeComponent();

            // Not awaited: construction continues while the check runs, and checkForUpdatesAsync
            // handles the result itself.
            checkForUpdatesAsync();

            _controlCertificates = new ControlCertificates(this);

            // With no stored API key the welcome screen is shown; otherwise the order list is
            // shown.
            if (RegHelper.getApiKey() == null)
            {
                showWelcome();
            }
            else
            {
                showOrderList();
            }
        }

        private async void checkForUpdatesAsync()
        {
            bool updateAvailable = await UpdateHelper.checkForUpdateAsync();

            showUpdateNotification(updateAvailable);

            // The question is asked only when an update exists; the update itself runs only if the
            // user accepts.
            if (updateAvailable && WindowDialog.showQuestion(
                this, string.Format(R.info_app_update_question, UpdateHelper.getAvailableVersion()),
                R.info_app_update, R.info_app_update_later))
            {
                await updateAsync();
            }
        }

        private void onContentRendered(object sender, EventArgs e)
        {
            // Runs after the window's content has rendered, so argument handling works against a
            // window that is already built and shown.
            ParamsHelper.handleArguments(this);
        }

        private void onStateChangedWindow(object sender, EventArgs args)
        {
            if (WindowState == WindowState.Maximized)
            {
                MainWindow mainWindow = (MainWindow)sender;
                // M11 is the horizontal scale from device-independent units to device pixels.
                var dpiTransform = PresentationSource.FromVisual(mainWindow).CompositionTarget.TransformToDevice;

                // Each inset is the frame plus resize border thickness, minus a small adjustment
                // (and the caption height at the top), divided by M11. For example, at 150%
                // scaling M11 is 1.5, so an inset of 9 becomes 6.
                border.Margin = new Thickness(
                    (SystemParameters.WindowNonClientFrameThickness.Left + SystemParameters.WindowResizeBorderThickness.Left - 1) / dpiTransform.M11,
                    (SystemParameters.WindowNonClientFrameThickness.Top + SystemParameters.WindowResizeBorderThickness.Top - SystemParameters.CaptionHeight - 2) / dpiTransform.M11,
                    (SystemParameters.WindowNonClientFrameThickness.Right + SystemParameters.WindowResizeBorderThickness.Right - 1) / dpiTransform.M11,
                    (SystemParameters.WindowNonClientFrameThickness.Bottom + SystemParameters.WindowResizeBorderThickness.Bottom - 1) / dpiTransform.M11);
            }
            else
            {
                // In normal or minimized state the border needs no inset.
                border.Margin = new Thickness(0);
            }
        }

        private void onClickClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void onClickRestore(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Normal;
        }

        private void onClickMaximize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
        }

        private void onClickMinimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void onClickNotifications(object sender, RoutedEventArgs e)
        {
            popupNotifications.IsOpen = true;
        }

        private void onClickSettings(object sender, RoutedEventArgs e)
        {
            WindowDialog dlg = new WindowDialog(this, 600);
            dlg.setContent(new ControlSettings(this));
            dlg.ShowDialog();
        }

        private void onClickInfo(object sender, RoutedEventArgs e)
        {
            WindowDialog dlg = new WindowDialog(this, 800);
            dlg.setContent(new ControlInfo(this));
            dlg.ShowDialog();
        }

        private void onClickHelp(object sender, RoutedEventArgs e)
        {
            // Opening help while help is already shown does nothing, which keeps help from
            // wrapping itself. Otherwise the current child is handed to ControlHelp.
            if (panelContent.Child is ControlHelp)
            {
                return;
            }

            panelContent.Child = new ControlHelp(this, (UserControl)panelContent.Child);
        }

        public void showControl(UserControl control)
        {
            panelContent.Child = control;
        }

        public void showWelcome()
        {
            panelContent.Child = new ControlWelcome(this);
        }

        /// <summary>
        /// Requires that showOrderList has already run; until then _controlOrders is null.
        /// </summary>
        public void reloadOrdersAsyncFireAndForget()
        {
            _controlOrders.reloadOrdersAsyncFireAndForget();
        }

        public void showOrderList()
        {
            if (_controlOrders == null)
            {
                _controlOrders = new ControlOrders(this);
            }
            panelContent.Child = _controlOrders;
        }

        public void showOrderDetail(int orderId, ApiHelper.ProductDefinitions productDefinitions = null)
        {
            panelContent.Child = new ControlOrderDetail(this, orderId, productDefinitions);
        }

        public void setNotificationItems(IEnumerable<OrderInfo> notificationItems)
        {
            // Null and empty both count as no items: the empty text is shown and the alert icon is
            // hidden. Hidden keeps the icon's layout space, unlike Collapsed.
            bool hasItems = notificationItems != null && notificationItems.Any();

            listNotifications.ItemsSource = notificationItems;
            txtNotificationsEmpty.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            imgNotificationsAlert.Visibility = hasItems ? Visibility.Visible : Visibility.Hidden;
        }

        private void onClickNotificationItem(object sender, RoutedEventArgs e)
        {
            // The order is found through the clicked element's DataContext; clicks on anything not
            // bound to an OrderInfo are ignored.
            FrameworkElement frameworkElementSender = sender as FrameworkElement;
            if (frameworkElementSender == null)
            {
                return;
            }

            ControlOrders.OrderInfo orderInfo = frameworkElementSender.DataContext as ControlOrders.OrderInfo;
            if (orderInfo == null)
            {
                return;
            }

            showOrderDetail(orderInfo.id);
            // The popup is closed only after navigation, and only when an order was found.
            popupNotifications.IsOpen = false;
        }

        public void installOrderCert(int orderId, bool machine)
        {
            // This and the following action methods each open a new detail view carrying the
            // matching ControlOrderDetail.Action; machine picks the machine-wide or per-user
            // variant.
            panelContent.Child = new ControlOrderDetail(this, orderId, machine ? ControlOrderDetail.Action.InstallMachine : ControlOrderDetail.Action.InstallUser);
        }

        public void uninstallOrderCert(int orderId, bool machine)
        {
            panelContent.Child = new ControlOrderDetail(this, orderId, machine ? ControlOrderDetail.Action.UninstallMachine : ControlOrderDetail.Action.UninstallUser);
        }

        public void createCSR(int orderId)
        {
            panelContent.Child = new ControlOrderDetail(this, orderId, ControlOrderDetail.Action.CreateCSR);
        }

        public void acceptCSR(int orderId)
        {
            panelContent.Child = new ControlOrderDetail(this, orderId, ControlOrderDetail.Action.AcceptCSR);
        }

        public void reissueCert(int orderId)
        {
            panelContent.Child = new ControlOrderDetail(this, orderId, ControlOrderDetail.Action.Reissue);
        }

        public void cancelReissueCert(int orderId)
        {
            panelContent.Child = new ControlOrderDetail(this, orderId, ControlOrderDetail.Action.ReissueCancel);
        }

        public void showSystemCertificates()
        {
            panelContent.Child = _controlCertificates;
        }

        public void handleSystemCertificateInstall(string certPath, string certPwd, bool machine)
        {
            // Switches to the kept certificate view before delegating, so the install happens in
            // the view the user sees; removal below follows the same order.
            showSystemCertificates();
            _controlCertificates.handleInstallCertificate(certPath, certPwd, machine);
        }

        public void handleSystemCertificateRemove(string certThumb, bool machine)
        {
            showSystemCertificates();
            _controlCertificates.findAndRemoveCertificate(certThumb, machine);
        }

        public void showUpdateNotification(bool show)
        {
            imgInfoAlert.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// owner defaults to this window; another window can pass itself to parent the progress and
        /// error dialogs.
        /// </summary>
        public async Task updateAsync(Window owner = null)
        {
            if (owner == null)
            {
                owner = this;
            }

            WindowDialog dlgProgress = WindowDialog.showProgress(owner, R.info_app_updating);
            string error = await UpdateHelper.updateAsync();
            // The progress dialog is closed before any error is shown. A null error means success,
            // and any other value is formatted into the message.
            dlgProgress.Close();

            if (error != null)
            {
                WindowDialog.showMessage(owner, string.Format(R.info_app_update_error, error));
            }
        }

        private void onClickWeb(object sender, MouseButtonEventArgs e)
        {
            // Passes the localized R.main_web string to Process.Start.
            System.Diagnostics.Process.Start(R.main_web);
        }
    }
}

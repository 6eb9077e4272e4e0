/*
 * Shows the details of one order in a WPF user control and runs the certificate actions on it.
 * loadDetailAsync fetches the product definitions (unless given) and the order detail. It checks
 * the Windows certificate stores, fills the fields, draws the validity pie and multi-year bar, and
 * decides which action buttons appear from the order state, the read-only flag and the local
 * stores. The handlers install or remove the certificate in the CurrentUser or LocalMachine "My"
 * store and export it to PFX. They create CSRs whose key pair waits in a LocalMachine "REQUEST"
 * store until the issued certificate is accepted, and call ApiHelper for reissue, cancellation and
 * DCV resends. Handlers touching machine keys ask to restart with admin rights. An Action given to
 * a constructor is run after loading. _orderDetail and the two installed flags are shared by all
 * handlers and refreshed by every load.
 */
using Microsoft.Win32;
using lanvozo.api;
using static lanvozo.api.Json;
using lanvozo.controls;
using lanvozo.Properties;
using R = lanvozo.Properties.ResourceStrings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static lanvozo.api.ApiHelper;
using static lanvozo.ControlOrders;

namespace lanvozo
{
    public partial class ControlOrderDetail : UserControl
    {
        /// <summary>
        /// Actions a constructor can ask for; the switch at the end of loadDetailAsync maps each
        /// member to one handler, so a new member does nothing until a case is added there.
        /// </summary>
        public enum Action
        {
            InstallUser,
            UninstallUser,
            InstallMachine,
            UninstallMachine,
            CreateCSR,
            AcceptCSR,
            Reissue,
            ReissueCancel
        }

        /// <summary>
        /// Name of the LocalMachine store that holds each CSR's key pair as a self-signed
        /// certificate. createCSR writes it, getRequestCert finds it and deleteRequestCert removes
        /// it once the request is accepted, rejected by the API or cancelled.
        /// </summary>
        private const string CERT_STORE_REQUEST = "REQUEST";
        /// <summary>
        /// Format string whose {0} is filled with the order id by onClickRenew.
        /// </summary>
        private const string RENEW_LINK = "www.shop.example/renew/{0}/";
        /// <summary>
        /// Glyph text for iconState; loadDetailAsync picks this one unless the order is rejected,
        /// in which case the next constant is used.
        /// </summary>
        private const string ICON_STATE_REQUESTED = "\uF013";
        private const string ICON_STATE_REJECTED = "\uF05E";

        /// <summary>
        /// Owner window, used as the parent of every dialog and to return to or reload the order
        /// list.
        /// </summary>
        private MainWindow _mainWindow;

        /// <summary>
        /// Set at the start of every load, even one that fails, so the reload button retries the
        /// same order.
        /// </summary>
        private int _orderId;
        /// <summary>
        /// Replaced by every load, also with null when the fetch fails; every handler reads the
        /// order id, domain and serial number from it.
        /// </summary>
        private OrderDetail _orderDetail;
        /// <summary>
        /// Kept from the constructor and replaced after a successful load, so reloads and
        /// post-action refreshes skip fetching the definitions again.
        /// </summary>
        private ProductDefinitions _productDefinitions;

        /// <summary>
        /// Whether a certificate with the order's serial number is in the CurrentUser "My" store;
        /// loading, installing, uninstalling and accepting a CSR update it, and it decides whether
        /// the user button installs or uninstalls.
        /// </summary>
        private bool _isCertInstalledUser;
        /// <summary>
        /// Same as the user flag but for the LocalMachine "My" store and the machine button.
        /// </summary>
        private bool _isCertInstalledMachine;

        /// <summary>
        /// Starts the page with an action to run after loading; without definitions,
        /// loadDetailAsync fetches them.
        /// </summary>
        public ControlOrderDetail(MainWindow mainWindow, int orderId, Action action)
            : this(mainWindow, orderId, null, action)
        {
        }

        /// <summary>
        /// The load is started but not awaited, so the control first shows its loading panel and
        /// fills itself when the fetches complete.
        /// </summary>
        public ControlOrderDetail(MainWindow mainWindow, int orderId, ProductDefinitions productDefinitions = null, Action? action = null)
        {
            InitializeComponent();

            _mainWindow = mainWindow;
            _productDefinitions = productDefinitions;


            loadDetailAsync(orderId, productDefinitions, action);
        }


        /// <summary>
        /// Returns to the order list through the main window.
        /// </summary>
        private void onClickBack(object sender, RoutedEventArgs e)
        {
            _mainWindow.showOrderList();
        }

        /// <summary>
        /// Loads and renders the order in a fixed order: show the loading panel, fetch the
        /// definitions if none were given, fetch the detail, read the local certificate stores,
        /// fill the validity and text fields, set every button's visibility, then run the requested
        /// action. Each successful handler calls it again to refresh the page.
        /// </summary>
        private async Task loadDetailAsync(int orderId, ProductDefinitions productDefinitions = null, Action? action = null)
        {
            panelError.Visibility = Visibility.Collapsed;
            panelLoading.Visibility = Visibility.Visible;
            scrollContent.Visibility = Visibility.Collapsed;
            _orderId = orderId;

            // Definitions passed in are reused and only a missing set is fetched.
            if (productDefinitions == null)
            {
                productDefinitions = await getProductDefinitionsAsync();
            }
            OrderDetail orderDetail = _orderDetail = await getOrderDetailAsync(orderId);
            // If either fetch fails, only the error panel is shown and scrollContent stays
            // collapsed, so none of the action buttons can be reached.
            if ((productDefinitions == null) || (orderDetail == null))
            {
                panelLoading.Visibility = Visibility.Collapsed;
                panelError.Visibility = Visibility.Visible;
                return;
            }


            _productDefinitions = productDefinitions;

            // A null or empty serial number makes getCertBySN return null, which counts as not
            // installed.
            _isCertInstalledUser = isCertInstalled(orderDetail.certificate_serial_number, false);
            _isCertInstalledMachine = isCertInstalled(orderDetail.certificate_serial_number, true);


            panelLoading.Visibility = Visibility.Collapsed;
            scrollContent.Visibility = Visibility.Visible;

            OrderInfo orderInfo = new OrderInfo(orderDetail, productDefinitions);

            // Only published orders get the validity display, the reissue button and the CSR
            // accept button.
            bool published = (orderDetail.state == "published");

            // The icon is visible for requested or rejected orders; a rejected order gets the
            // rejected glyph even if its state is requested.
            iconState.Visibility = ((orderDetail.state == "requested") || (orderDetail.is_rejected == true)) ? Visibility.Visible : Visibility.Collapsed;
            iconState.Text = (orderDetail.is_rejected == true) ? ICON_STATE_REJECTED : ICON_STATE_REQUESTED;

            // Both panels start hidden and are shown again only if at least one date pair below is
            // complete.
            panelValidPie.Visibility = Visibility.Collapsed;
            panelValidInfo.Visibility = Visibility.Collapsed;
            if (published)
            {
                // These start as sentinels (-1 and MinValue); the check before drawing requires a
                // date block to have replaced all of them.
                double validPart = -1;
                DateTime validFrom = DateTime.MinValue;
                DateTime validTo = DateTime.MinValue;
                int totalDays = -1;
                int remainingDays = -1;

                // Certificate dates. totalDays is the longer of days_remaining and the span, so
                // validPart never exceeds 1. With a 365-day span and days_remaining 100, totalDays
                // is 365 and validPart is 100 / 365 ≈ 0.27. If both are 0 the division gives NaN,
                // which fails the validPart >= 0 test below, so no pie is drawn.
                if (orderInfo.certValidFrom.HasValue && orderInfo.certValidTo.HasValue)
                {
                    validFrom = orderInfo.certValidFrom.Value;
                    validTo = orderInfo.certValidTo.Value;
                    totalDays = Math.Max(orderDetail.days_remaining, (validTo - validFrom).Days);
                    remainingDays = Math.Max(orderDetail.days_remaining, (validTo - DateTime.Now).Days);
                    validPart = (double)orderDetail.days_remaining / totalDays;

                    panelValidPie.Visibility = Visibility.Visible;
                    panelValidInfo.Visibility = Visibility.Visible;
                    panelCertValid.Visibility = Visibility.Visible;
                    panelCertRemains.Visibility = Visibility.Visible;
                    textCertValid.Text = validFrom.ToShortDateString() + " - " + validTo.ToShortDateString();
                    textCertRemains.Text = PluralHelper.getPluralString("detail_days", remainingDays);
                }
                else
                {
                    panelCertValid.Visibility = Visibility.Collapsed;
                    panelCertRemains.Visibility = Visibility.Collapsed;
                }

                // Order dates are computed the same way and overwrite the certificate values, so
                // when both pairs exist the pie and the multi-year bar show the order's period.
                if (orderInfo.validFrom.HasValue && orderInfo.validTo.HasValue)
                {
                    validFrom = orderInfo.validFrom.Value;
                    validTo = orderInfo.validTo.Value;
                    totalDays = Math.Max(orderDetail.days_remaining, (validTo - validFrom).Days);
                    remainingDays = Math.Max(orderDetail.days_remaining, (validTo - DateTime.Now).Days);
                    validPart = (double)orderDetail.days_remaining / totalDays;

                    panelValidPie.Visibility = Visibility.Visible;
                    panelValidInfo.Visibility = Visibility.Visible;
                    panelOrderValid.Visibility = Visibility.Visible;
                    panelOrderRemains.Visibility = Visibility.Visible;
                    textOrderValid.Text = validFrom.ToShortDateString() + " - " + validTo.ToShortDateString();
                    textOrderRemains.Text = PluralHelper.getPluralString("detail_days", remainingDays);
                }
                else
                {
                    panelOrderValid.Visibility = Visibility.Collapsed;
                    panelOrderRemains.Visibility = Visibility.Collapsed;
                }

                // The auto-reissue row is hidden for read-only orders, but its text is set
                // whenever the server sends a value.
                panelAutoReissue.Visibility = (orderDetail.auto_reissue.HasValue && !orderDetail.is_readonly) ? Visibility.Visible : Visibility.Collapsed;
                if (orderDetail.auto_reissue.HasValue)
                {
                    textAutoReissue.Text = (orderDetail.auto_reissue == true) ? R.detail_on : R.detail_off;
                }

                // The pie and bar are drawn only if a date block ran and no value stayed negative;
                // a negative days_remaining on an expired period leaves remainingDays below zero
                // and skips them.
                if ((validPart >= 0) && (validFrom != DateTime.MinValue) && (validTo != DateTime.MinValue) && (totalDays >= 0) && (remainingDays >= 0))
                {
                    // The centre label uses days_remaining from the server, not the locally
                    // computed remainingDays.
                    textValidDays.Text = PluralHelper.getPluralString("detail_days", orderDetail.days_remaining);

                    // An arc whose end point equals its start point draws nothing, so a full
                    // period is nudged just below one turn.
                    if (validPart == 1)
                    {
                        validPart = 0.999999;
                    }
                    // More than half a turn needs the large-arc flag, or WPF would draw the short
                    // way round between the same two points.
                    arcValid.IsLargeArc = validPart > 0.5;
                    // 80 and 20 are the radius and stroke thickness passed to getCircleEndPoint;
                    // the point is in the same coordinates as the arc's figure.
                    arcValid.Point = getCircleEndPoint(validPart, 80, 20);

                    // A pending reissue takes priority for the colour; otherwise more than 30
                    // remaining days is standard and 30 or fewer is danger.
                    if (orderInfo.reissuePending)
                    {
                        pathValid.Stroke = (SolidColorBrush)Application.Current.Resources["ValidWarningBrush"];
                    }
                    else if (orderDetail.days_remaining > 30)
                    {
                        pathValid.Stroke = (SolidColorBrush)Application.Current.Resources["ValidStandardBrush"];
                    }
                    else
                    {
                        pathValid.Stroke = (SolidColorBrush)Application.Current.Resources["ValidDangerBrush"];
                    }

                    // The multi-year bar is shown only for orders of more than one year and uses
                    // the dates of the last date block that ran.
                    panelMultiYearValid.Visibility = (orderDetail.years > 1) ? Visibility.Visible : Visibility.Collapsed;
                    if (orderDetail.years > 1)
                    {
                        txtMultiYearValid.Text = validFrom.ToShortDateString() + " - " + validTo.ToShortDateString();
                        // The bar's width is the elapsed share of 250: with totalDays 730 and
                        // remainingDays 365 it is 250 * (1 - 0.5) = 125.
                        rectMultiYearValid.Width = 250 * (1 - (double)remainingDays / totalDays);

                        // Colour by days left: more than 375 is standard, 91 to 375 is warning, 90
                        // or fewer is danger.
                        if (remainingDays > 375)
                        {
                            rectMultiYearValid.Fill = (SolidColorBrush)Application.Current.Resources["ValidMultiStandardBrush"];
                        }
                        else if (remainingDays > 90)
                        {
                            rectMultiYearValid.Fill = (SolidColorBrush)Application.Current.Resources["ValidMultiWarningBrush"];
                        }
                        else
                        {
                            rectMultiYearValid.Fill = (SolidColorBrush)Application.Current.Resources["ValidMultiDangerBrush"];
                        }
                    }
                }
            }

            textDomain.Text = "CN: " + orderInfo.domain;
            textOrderId.Text = orderId.ToString();
            textProduct.Text = orderInfo.type;
            textIssuer.Text = orderInfo.issuer;
            textStatus.Text = orderInfo.state.localizedString;
            textStatus.Foreground = orderInfo.state.textBrush;

            // The serial row is hidden when there is no certificate serial; the text is assigned
            // either way.
            panelCertSerial.Visibility = (orderDetail.certificate_serial_number != null) ? Visibility.Visible : Visibility.Collapsed;
            textSerial.Text = orderDetail.certificate_serial_number;

            // The download and install panel needs days left and a writable order.
            panelCertDownload.Visibility = ((orderDetail.days_remaining > 0) && !orderDetail.is_readonly) ? Visibility.Visible : Visibility.Collapsed;
            btnCertInstallUser.Content = _isCertInstalledUser ? R.detail_cert_uninstall_user : R.detail_cert_install_user;
            btnCertInstallMachine.Content = _isCertInstalledMachine ? R.detail_cert_uninstall_machine : R.detail_cert_install_machine;
            // Only the CurrentUser store is checked for a private key, so PFX export and Outlook
            // signing depend on the user copy alone.
            bool certInstalledWithPrivateKey = isCertInstalledWithPrivateKey(orderDetail.certificate_serial_number, false);
            btnCertExportPfx.Visibility = certInstalledWithPrivateKey ? Visibility.Visible : Visibility.Collapsed;

            // Order states in which the server accepts a first CSR.
            bool canSendCSR = (orderDetail.state == "accepted") ||
                              (orderDetail.state == "awaiting_payment") ||
                              (orderDetail.state == "payment_reminder_1") ||
                              (orderDetail.state == "payment_reminder_2") ||
                              (orderDetail.state == "paid");

            // A CSR may be created only when the order has none yet.
            bool sendCSR = !orderDetail.is_readonly && canSendCSR && ((orderDetail.csr == null) || (orderDetail.csr.Length == 0));
            btnCSRCreate.Visibility = sendCSR ? Visibility.Visible : Visibility.Collapsed;

            // A key-bearing request certificate for this order in the REQUEST store means a CSR
            // was sent and its issued certificate has not been accepted yet. While it exists the
            // install buttons are hidden, because accepting installs into both stores itself.
            bool requestCreated = hasRequestCreated();
            bool acceptCSR = !orderDetail.is_readonly && published && !orderInfo.reissuePending && requestCreated;
            btnCSRAccept.Visibility = acceptCSR ? Visibility.Visible : Visibility.Collapsed;
            btnCertInstallUser.Visibility = requestCreated ? Visibility.Collapsed : Visibility.Visible;
            btnCertInstallMachine.Visibility = requestCreated ? Visibility.Collapsed : Visibility.Visible;

            // A pending reissue shows the DCV resend button even for read-only orders; the
            // requested state needs a writable order.
            bool canResendDCV = !orderDetail.is_readonly && (orderDetail.state == "requested");
            bool resendDCV = canResendDCV || orderInfo.reissuePending;
            btnDCVResend.Visibility = resendDCV ? Visibility.Visible : Visibility.Collapsed;

            bool reissue = !orderDetail.is_readonly && published && !orderInfo.reissuePending;
            btnReissue.Visibility = reissue ? Visibility.Visible : Visibility.Collapsed;

            bool reissueCancel = !orderDetail.is_readonly && orderInfo.reissuePending;
            btnReissueCancel.Visibility = reissueCancel ? Visibility.Visible : Visibility.Collapsed;

            bool renew = !orderDetail.is_readonly && orderInfo.isExpiring;
            btnRenew.Visibility = renew ? Visibility.Visible : Visibility.Collapsed;

            bool outlookSign = !orderDetail.is_readonly && certInstalledWithPrivateKey && RegHelper.isOutlookAvailable() && !RegHelper.isOutlookSigningOn();
            btnOutlookSign.Visibility = outlookSign ? Visibility.Visible : Visibility.Collapsed;

            // The actions panel appears if any of its buttons is visible; the download and install
            // buttons live in panelCertDownload and are not counted.
            panelCertActions.Visibility = (sendCSR || acceptCSR || resendDCV || reissue || reissueCancel || renew || outlookSign) ? Visibility.Visible : Visibility.Collapsed;

            textOwnerName.Text = orderDetail.owner_name;
            textOwnerCity.Text = orderDetail.owner_city;
            textOwnerCountry.Text = orderDetail.owner_country;
            textOwnerStreet.Text = orderDetail.owner_street;
            textOwnerZip.Text = orderDetail.owner_zip;
            textOwnerTel.Text = orderDetail.owner_tel;

            textAuthName.Text = orderDetail.auth_firstname + " " + orderDetail.auth_lastname;
            textAuthTel.Text = orderDetail.auth_tel;
            textAuthEmail.Text = orderDetail.auth_email;

            textTechName.Text = orderDetail.tech_firstname + " " + orderDetail.tech_lastname;
            textTechTel.Text = orderDetail.tech_tel;
            textTechEmail.Text = orderDetail.tech_email;

            // Check command line arguments
            if (action != null)
            {
                // Runs after the page is filled, so the handlers find _orderDetail loaded and the
                // buttons they disable and re-enable already set. No admin check happens here; the
                // click handlers do that before restarting with these actions.
                switch (action)
                {
                    case Action.InstallUser:
                        await certInstallAsync(false);
                        break;
                    case Action.UninstallUser:
                        certUninstall(false);
                        break;
                    case Action.InstallMachine:
                        await certInstallAsync(true);
                        break;
                    case Action.UninstallMachine:
                        certUninstall(true);
                        break;
                    case Action.CreateCSR:
                        await sendCSRAsync();
                        break;
                    case Action.AcceptCSR:
                        await acceptCSRAsync();
                        break;
                    case Action.Reissue:
                        await sendReissueAsync();
                        break;
                    case Action.ReissueCancel:
                        await sendReissueCancelAsync();
                        break;
                }
            }
        }

        /// <summary>
        /// Converts a fraction of a turn into the arc's end point. Subtracting 0.25 turn starts the
        /// circle at the top, and since screen y grows downward, larger fractions go clockwise.
        /// Adding radius plus half the stroke moves the centre-based result into the figure's box.
        /// Example with radius 80 and stroke 20: 0.25 gives angle 0, so (80, 0) becomes (170, 90),
        /// the rightmost point.
        /// </summary>
        private Point getCircleEndPoint(double circlePart, double radius, double strokeThickness)
        {
            double angle = (circlePart - 0.25) * 2 * Math.PI;
            double x = radius * Math.Cos(angle);
            double y = radius * Math.Sin(angle);
            return new Point(x + radius + strokeThickness / 2, y + radius + strokeThickness / 2);
        }

        /// <summary>
        /// Reloads with the stored definitions and no action, so a startup action is never
        /// repeated.
        /// </summary>
        private async void onClickReload(object sender, RoutedEventArgs e)
        {
            await loadDetailAsync(_orderId, _productDefinitions);
        }

        /// <summary>
        /// Downloads the certificate text and saves it unchanged to a file the user picks. If the
        /// download fails or the dialog is cancelled, nothing is written. The button is disabled,
        /// and its Tag holds a status string until the end.
        /// </summary>
        private async void onClickCertDownload(object sender, RoutedEventArgs e)
        {
            btnCertDownload.IsEnabled = false;
            btnCertDownload.Tag = R.detail_cert_downloading;

            string downloadedCertificate = await downloadCertificateAsync(_orderDetail.order_id);
            if (downloadedCertificate != null)
            {
                SaveFileDialog saveDialog = new SaveFileDialog();
                // The suggested name is "<domain>-<order id>".
                saveDialog.FileName = _orderDetail.domain + "-" + _orderDetail.order_id;
                saveDialog.DefaultExt = ".cer";
                saveDialog.Filter = R.main_filter_certificates + "|*.cer;*.pfx";

                if (saveDialog.ShowDialog() == true)
                {
                    using (StreamWriter outputFile = new StreamWriter(saveDialog.FileName))
                        await outputFile.WriteAsync(downloadedCertificate);
                }
            }

            btnCertDownload.Tag = null;
            btnCertDownload.IsEnabled = true;
        }

        /// <summary>
        /// The same button uninstalls or installs depending on the stored flag; the CurrentUser
        /// store needs no admin rights.
        /// </summary>
        private async void onClickCertInstallUser(object sender, RoutedEventArgs e)
        {
            if (_isCertInstalledUser)
            {
                certUninstall(false);
            }
            else
            {
                await certInstallAsync(false);
            }
        }

        /// <summary>
        /// The LocalMachine store needs admin rights. Without them the user may restart the app
        /// with arguments naming this order and the machine store, and this instance then does
        /// nothing more. With them, the flag decides between uninstalling and installing.
        /// </summary>
        private async void onClickCertInstallMachine(object sender, RoutedEventArgs e)
        {
            if (_isCertInstalledMachine)
            {
                if (!ParamsHelper.hasAdminRights())
                {
                    if (WindowDialog.showQuestion(_mainWindow, R.detail_cert_uninstall_machine_restart_message, R.detail_cert_uninstall_machine_restart, R.btn_cancel))
                    {
                        ParamsHelper.restartWithAdminRights(ParamsHelper.getArgsUninstallCertId(_orderDetail.order_id, true));
                    }

                    return;
                }

                certUninstall(true);
            }
            else
            {
                if (!ParamsHelper.hasAdminRights())
                {
                    if (WindowDialog.showQuestion(_mainWindow, R.detail_cert_install_machine_restart_message, R.detail_cert_install_machine_restart, R.btn_cancel))
                    {
                        ParamsHelper.restartWithAdminRights(ParamsHelper.getArgsInstallCertId(_orderDetail.order_id, null, true));
                    }

                    return;
                }

                await certInstallAsync(true);
            }
        }

        /// <summary>
        /// The download starts before the dialogs so it runs while the user picks a file and
        /// password. It is awaited only after both dialogs are confirmed, and cancelling either
        /// restores the button and returns.
        /// </summary>
        private async void onClickCertExportPfx(object sender, RoutedEventArgs args)
        {
            btnCertExportPfx.IsEnabled = false;
            btnCertExportPfx.Tag = R.detail_cert_pfx_exporting;

            Task<string> downloadedCertificate = downloadCertificateAsync(_orderDetail.order_id, false);

            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.FileName = _orderDetail.domain + "-" + _orderDetail.order_id;
            saveDialog.DefaultExt = ".pfx";
            saveDialog.Filter = R.detail_cert_pfx_filter + "|*.pfx";

            if (saveDialog.ShowDialog(_mainWindow) != true)
            {
                btnCertExportPfx.Tag = null;
                btnCertExportPfx.IsEnabled = true;
                return;
            }
            string filePath = saveDialog.FileName;

            WindowDialog windowDialog = new WindowDialog(_mainWindow, 0);
            windowDialog.setTitle(R.detail_cert_pfx_password_title);
            windowDialog.setPositiveButton(R.btn_ok);
            windowDialog.setNegativeButton(R.btn_cancel);
            ControlPfxPassword controlPfxPassword = new ControlPfxPassword();
            windowDialog.setContent(controlPfxPassword);
            if (windowDialog.ShowDialog() != true)
            {
                btnCertExportPfx.Tag = null;
                btnCertExportPfx.IsEnabled = true;
                return;
            }
            // An empty password is passed on as entered.
            string password = controlPfxPassword.password.Password;

            certExportPfx(await downloadedCertificate, filePath, password);

            btnCertExportPfx.Tag = null;
            btnCertExportPfx.IsEnabled = true;
        }

        /// <summary>
        /// Builds a PFX from the downloaded chain plus the private key held by the certificate
        /// installed for the current user. It imports each PEM block, picks the one with the
        /// order's serial number, attaches the installed RSA key to it and exports the whole
        /// collection, so the chain certificates go into the file. Any failure is logged, reported
        /// and returns false.
        /// </summary>
        private bool certExportPfx(string downloadedCertificate, string filePath, string password)
        {
            try
            {
                if (downloadedCertificate == null)
                {
                    throw new Exception("Certificate could not be downloaded");
                }

                X509Certificate2Collection downloadedCertCollection = new X509Certificate2Collection();
                // Base64 text contains no '-', so [^-]+ stops at the next END marker and each
                // match is exactly one PEM block.
                string x509CertRegex = "-----BEGIN CERTIFICATE-----[^-]+-----END CERTIFICATE-----";

                foreach (Match match in Regex.Matches(downloadedCertificate, x509CertRegex))
                {
                    downloadedCertCollection.Import(Encoding.UTF8.GetBytes(match.Value));
                }

                X509Certificate2Collection matchingDownloadedCerts = downloadedCertCollection.Find(X509FindType.FindBySerialNumber, _orderDetail.certificate_serial_number, false);

                if ((matchingDownloadedCerts == null) || (matchingDownloadedCerts.Count == 0))
                {
                    throw new Exception("Downloaded certificate does not match the current certificate");
                }

                // Looks in the CurrentUser store only, the same store
                // isCertInstalledWithPrivateKey checked before showing the export button.
                X509Certificate2Collection matchingInstalledCert = getCertBySN(_orderDetail.certificate_serial_number, false);

                if ((matchingInstalledCert.Count == 0) || !matchingInstalledCert[0].HasPrivateKey)
                {
                    throw new Exception("Could not find the current certificate in the store");
                }

                // Only RSA keys are handled; a key of another type gives null and ends in the
                // error branch.
                RSA rsaPrivateKey = matchingInstalledCert[0].GetRSAPrivateKey();

                if (rsaPrivateKey == null)
                {
                    throw new Exception("Private Key could not be obtained for the current certificate");
                }

                X509Certificate2 certWithPrivateKey = matchingDownloadedCerts[0].CopyWithPrivateKey(rsaPrivateKey);
                // The key-less copy is swapped for the key-bearing one so the exported collection
                // does not hold the same certificate twice.
                downloadedCertCollection.Remove(matchingDownloadedCerts[0]);
                downloadedCertCollection.Add(certWithPrivateKey);

                Byte[] exportedCert = downloadedCertCollection.Export(X509ContentType.Pfx, password);
                File.WriteAllBytes(filePath, exportedCert);

                WindowDialog.showMessage(_mainWindow, R.detail_cert_pfx_success);
            }
            catch (Exception e)
            {
                LogHelper.e("Failed to export certificate to PFX: " + e.Message);
                WindowDialog.showMessage(_mainWindow, R.detail_cert_pfx_error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the first certificate with the order's serial from the chosen "My" store.
        /// Finding none returns false silently and leaves the flags unchanged. Success clears the
        /// matching flag, resets the button label and shows a message; failures are logged and
        /// reported.
        /// </summary>
        private bool certUninstall(bool machine)
        {
            string serialNumber = _orderDetail.certificate_serial_number;

            try
            {
                X509Certificate2Collection collection;

                using (X509Store store = new X509Store(StoreName.My, machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);

                    collection = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);
                    if (collection.Count == 0)
                    {
                        return false;
                    }

                    if (collection[0].HasPrivateKey)
                    {
                        // The cancel text is the positive button here, so a true answer means the
                        // user chose to cancel and nothing is removed.
                        if (WindowDialog.showQuestion(_mainWindow, R.detail_cert_uninstall_privatekey, R.btn_cancel, R.detail_cert_uninstall_privatekey_confirm))
                        {
                            return false;
                        }
                    }

                    store.Remove(collection[0]);
                    store.Close();
                }
            }
            catch (Exception e)
            {
                LogHelper.e("Failed to uninstall certificate: " + e.Message);
                WindowDialog.showMessage(_mainWindow, R.main_error_remove);
                return false;
            }

            if (machine)
            {
                _isCertInstalledMachine = false;
                btnCertInstallMachine.Content = R.detail_cert_install_machine;
            }
            else
            {
                _isCertInstalledUser = false;
                btnCertInstallUser.Content = R.detail_cert_install_user;
            }

            WindowDialog.showMessage(_mainWindow, R.main_remove_success);

            return true;
        }

        /// <summary>
        /// Downloads the certificate and adds it to the chosen "My" store, disabling both install
        /// buttons meanwhile. A failed download restores the buttons before the try. Afterwards the
        /// finally block resets the Tag and label from the flag on both the success and error
        /// paths, and then re-enables both buttons.
        /// </summary>
        private async Task<bool> certInstallAsync(bool machine)
        {
            btnCertInstallUser.IsEnabled = false;
            btnCertInstallMachine.IsEnabled = false;
            if (machine)
            {
                btnCertInstallMachine.Tag = R.detail_cert_installing;
            }
            else
            {
                btnCertInstallUser.Tag = R.detail_cert_installing;
            }

            string downloadedCertificate = await downloadCertificateAsync(_orderDetail.order_id);
            if (downloadedCertificate == null)
            {
                btnCertInstallMachine.Tag = null;
                btnCertInstallUser.Tag = null;
                btnCertInstallUser.IsEnabled = true;
                btnCertInstallMachine.IsEnabled = true;
                return false;
            }

            try
            {
                X509Certificate2 certFile = new X509Certificate2();
                certFile.Import(Encoding.UTF8.GetBytes(downloadedCertificate));

                using (X509Store store = new X509Store(StoreName.My, machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certFile);
                    store.Close();
                }

                if (machine)
                {
                    // The flag is set only after the store add succeeded, so the finally block
                    // shows the uninstall label only when the certificate is really in the store.
                    _isCertInstalledMachine = true;
                }
                else
                {
                    _isCertInstalledUser = true;
                }

                WindowDialog.showMessage(_mainWindow, R.main_install_success);
            }
            catch (Exception e)
            {
                LogHelper.e("Failed to install certificate: " + e.Message);
                WindowDialog.showMessage(_mainWindow, R.main_error_install);
                return false;
            }
            finally
            {
                if (machine)
                {
                    btnCertInstallMachine.Tag = null;
                    btnCertInstallMachine.Content = _isCertInstalledMachine ? R.detail_cert_uninstall_machine : R.detail_cert_install_machine;
                }
                else
                {
                    btnCertInstallUser.Tag = null;
                    btnCertInstallUser.Content = _isCertInstalledUser ? R.detail_cert_uninstall_user : R.detail_cert_install_user;
                }
                btnCertInstallUser.IsEnabled = true;
                btnCertInstallMachine.IsEnabled = true;
            }

            return true;
        }

        /// <summary>
        /// Returns every certificate in the chosen "My" store whose serial number matches, opened
        /// read-only. It returns null, not an empty collection, for a null or empty serial, so
        /// callers must check for null.
        /// </summary>
        private X509Certificate2Collection getCertBySN(string serialNumber, bool machine)
        {
            if ((serialNumber == null) || (serialNumber.Length == 0))
            {
                return null;
            }

            X509Certificate2Collection collection;

            X509Store store = new X509Store(StoreName.My, machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            collection = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);

            store.Close();

            return collection;
        }

        private bool isCertInstalled(string serialNumber, bool machine)
        {
            X509Certificate2Collection collection = getCertBySN(serialNumber, machine);
            if (collection == null)
            {
                return false;
            }
            return collection.Count > 0;
        }

        /// <summary>
        /// True if any matching copy in the store carries a private key; copies without one are
        /// skipped.
        /// </summary>
        private bool isCertInstalledWithPrivateKey(string serialNumber, bool machine)
        {
            X509Certificate2Collection collection = getCertBySN(serialNumber, machine);
            if (collection == null)
            {
                return false;
            }

            foreach (X509Certificate2 cert in collection)
            {
                if (cert.HasPrivateKey)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// createCSR stores its key in the LocalMachine REQUEST store, so creating a CSR needs
        /// admin rights or a restart that passes the CSR-create action.
        /// </summary>
        private async void onClickCSRCreate(object sender, RoutedEventArgs e)
        {
            if (!ParamsHelper.hasAdminRights())
            {
                if (WindowDialog.showQuestion(_mainWindow, R.detail_csr_create_restart_message, R.detail_csr_create_restart, R.btn_cancel))
                {
                    ParamsHelper.restartWithAdminRights(ParamsHelper.getArgsCSRCreate(_orderDetail.order_id));
                }
                return;
            }

            await sendCSRAsync();
        }

        /// <summary>
        /// Accepting writes to the LocalMachine stores, so it needs admin rights or a restart that
        /// passes the accept action.
        /// </summary>
        private async void onClickCSRAccept(object sender, RoutedEventArgs e)
        {
            if (!ParamsHelper.hasAdminRights())
            {
                if (WindowDialog.showQuestion(_mainWindow, R.detail_csr_accept_restart_message, R.detail_csr_accept_restart, R.btn_cancel))
                {
                    ParamsHelper.restartWithAdminRights(ParamsHelper.getArgsCSRAccept(_orderDetail.order_id));
                }
                return;
            }

            await acceptCSRAsync();
        }

        /// <summary>
        /// Resending DCV is only an API call and needs no admin rights.
        /// </summary>
        private async void onClickDCVResend(object sender, RoutedEventArgs e)
        {
            await resendDCVAsync();
        }

        /// <summary>
        /// Reissue creates a new key pair in the LocalMachine REQUEST store and so has the same
        /// admin requirement as CSR creation.
        /// </summary>
        private async void onClickReissue(object sender, RoutedEventArgs e)
        {
            if (!ParamsHelper.hasAdminRights())
            {
                if (WindowDialog.showQuestion(_mainWindow, R.detail_reissue_restart_message, R.detail_reissue_restart, R.btn_cancel))
                {
                    ParamsHelper.restartWithAdminRights(ParamsHelper.getArgsReissue(_orderDetail.order_id));
                }
                return;
            }

            await sendReissueAsync();
        }

        /// <summary>
        /// Cancelling a reissue removes the request certificate from the LocalMachine REQUEST
        /// store, hence the admin check.
        /// </summary>
        private async void onClickReissueCancel(object sender, RoutedEventArgs e)
        {
            if (!ParamsHelper.hasAdminRights())
            {
                if (WindowDialog.showQuestion(_mainWindow, R.detail_reissue_cancel_restart_message, R.detail_reissue_cancel_restart, R.btn_cancel))
                {
                    ParamsHelper.restartWithAdminRights(ParamsHelper.getArgsReissueCancel(_orderDetail.order_id));
                }
                return;
            }

            await sendReissueCancelAsync();
        }

        /// <summary>
        /// Passes the renew link formatted with the order id to Process.Start.
        /// </summary>
        private void onClickRenew(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(string.Format(RENEW_LINK, _orderDetail.order_id));
        }

        /// <summary>
        /// The parameters are optional so acceptCSRAsync can call it directly. Hidden keeps the
        /// button's layout space, unlike the Collapsed used elsewhere.
        /// </summary>
        private void onClickOutlookSign(object sender = null, RoutedEventArgs e = null)
        {
            bool result = RegHelper.setupOutlookSigning();
            WindowDialog.showMessage(_mainWindow, result ? R.detail_outlook_sign_success : R.detail_outlook_sign_error);
            if (result)
            {
                btnOutlookSign.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Creates a 2048-bit RSA key and a SHA-256 request for it, then returns the CSR as PEM, or
        /// null after logging a failure. The key must outlive the disposed RSA object until the
        /// issued certificate arrives. It is kept by a self-signed certificate that goes through a
        /// PFX round trip with MachineKeySet and PersistKeySet, then into the REQUEST store. The
        /// subject holds the domain and "OrderID:&lt;id&gt;", which getRequestCert searches for
        /// later.
        /// </summary>
        private string createCSR()
        {
            try
            {
                using (RSA rsa = RSA.Create(2048))
                {
                    string subject = "CN=\"" + _orderDetail.domain + "\",Ou=\"OrderID:" + _orderDetail.order_id + "\"";
                    CertificateRequest request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                    X509Certificate2 cert = new X509Certificate2(request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(365)).Export(X509ContentType.Pfx), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    using (X509Store store = new X509Store(CERT_STORE_REQUEST, StoreLocation.LocalMachine))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(cert);
                        store.Close();
                    }

                    // The CSR comes from the same request object as the stored certificate, so the
                    // certificate issued for it matches the stored key.
                    return createPemEncodedRequest(request);
                }
            }
            catch (System.Exception e)
            {
                LogHelper.e("Failed to create CSR: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Creates a CSR, sends it, and on success reloads this page and the main window's order
        /// list. If the API refuses, the newest request certificate for this order (the one just
        /// made) is removed, so hasRequestCreated does not offer to accept a request the server
        /// never got.
        /// </summary>
        private async Task<bool> sendCSRAsync()
        {
            btnCSRCreate.IsEnabled = false;
            btnCSRCreate.Tag = R.detail_csr_creating;


            try
            {
                string csr = createCSR();
                if (csr == null)
                {
                    throw new Exception("Could not create CSR");
                }

                if (!await ApiHelper.sendCSRAsync(_orderDetail.order_id, csr))
                {
                    deleteRequestCert(getRequestCert());
                    throw new Exception("Could not send CSR");
                }

                btnCSRCreate.Tag = null;
                btnCSRCreate.IsEnabled = true;

                WindowDialog.showMessage(_mainWindow, R.detail_csr_create_success);

                await loadDetailAsync(_orderDetail.order_id, _productDefinitions);
                _mainWindow.reloadOrdersAsyncFireAndForget();

                return true;
            }
            catch (System.Exception e)
            {
                LogHelper.e("Failed to send CSR: " + e.Message);
                WindowDialog.showMessage(_mainWindow, R.detail_csr_create_error);
                btnCSRCreate.Tag = null;
                btnCSRCreate.IsEnabled = true;
            }

            return false;
        }

        /// <summary>
        /// Completes a sent CSR. It downloads the issued certificate and joins it with the private
        /// key from the request certificate. The result goes into both the LocalMachine and
        /// CurrentUser "My" stores, the request certificate is deleted, Outlook signing may be
        /// offered, and the page and list reload. With no request certificate present, the call on
        /// it throws and ends in the error branch.
        /// </summary>
        private async Task<bool> acceptCSRAsync()
        {
            btnCertInstallUser.IsEnabled = false;
            btnCertInstallMachine.IsEnabled = false;
            btnCSRAccept.IsEnabled = false;
            btnCSRAccept.Tag = R.detail_cert_installing;

            string downloadedCertificate = await downloadCertificateAsync(_orderDetail.order_id);
            if (downloadedCertificate == null)
            {
                btnCertInstallMachine.IsEnabled = true;
                btnCertInstallUser.IsEnabled = true;
                btnCSRAccept.Tag = null;
                btnCSRAccept.IsEnabled = true;
                return false;
            }

            try
            {
                X509Certificate2 certFile = new X509Certificate2();
                certFile.Import(Encoding.UTF8.GetBytes(downloadedCertificate));

                X509Certificate2 requestCert = getRequestCert();
                RSA rsa = requestCert.GetRSAPrivateKey();
                if (rsa == null)
                {
                    throw new Exception("Private key could not be obtained from request");
                }
                X509Certificate2 certWithPrivateKey = certFile.CopyWithPrivateKey(rsa);
                // Two separate PFX imports give each store its own copy, one with a machine key
                // set and one with a user key set.
                X509Certificate2 finalCertMachine = new X509Certificate2(certWithPrivateKey.Export(X509ContentType.Pfx), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                X509Certificate2 finalCertUser = new X509Certificate2(certWithPrivateKey.Export(X509ContentType.Pfx), "", X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);


                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(finalCertMachine);
                    store.Close();
                }

                // The machine flag is set right after the machine add, so it stays true even if
                // the user-store add that follows fails.
                _isCertInstalledMachine = true;

                using (X509Store storeUser = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    storeUser.Open(OpenFlags.ReadWrite);
                    storeUser.Add(finalCertUser);
                    storeUser.Close();
                }

                _isCertInstalledUser = true;

                // The request certificate is deleted only after both stores hold the certificate
                // with its key, so a failure earlier leaves the key available for another attempt.
                deleteRequestCert(requestCert);
                btnCertInstallMachine.IsEnabled = true;
                btnCertInstallUser.IsEnabled = true;
                btnCSRAccept.Tag = null;
                btnCSRAccept.IsEnabled = true;

                // When Outlook is present and signing is off, the success message also asks
                // whether to enable signing; otherwise only the success message is shown.
                if (RegHelper.isOutlookAvailable() && !RegHelper.isOutlookSigningOn())
                {
                    if (WindowDialog.showQuestion(_mainWindow, R.main_install_success + "\n\n" + R.detail_outlook_question, R.btn_enable, R.btn_later))
                    {
                        onClickOutlookSign();
                    }
                }
                else
                {
                    WindowDialog.showMessage(_mainWindow, R.main_install_success);
                }

                await loadDetailAsync(_orderDetail.order_id, _productDefinitions);
                _mainWindow.reloadOrdersAsyncFireAndForget();

                return true;
            }
            catch (System.Exception e)
            {
                LogHelper.e("Failed to accept CSR: " + e.Message);
                WindowDialog.showMessage(_mainWindow, R.main_error_install);
                btnCertInstallMachine.IsEnabled = true;
                btnCertInstallUser.IsEnabled = true;
                btnCSRAccept.Tag = null;
                btnCSRAccept.IsEnabled = true;
            }

            return false;
        }

        /// <summary>
        /// Asks the API to resend the domain validation; the page is not reloaded because nothing
        /// shown depends on it.
        /// </summary>
        private async Task<bool> resendDCVAsync()
        {
            btnDCVResend.IsEnabled = false;
            btnDCVResend.Tag = R.detail_dcv_resending;

            try
            {
                if (!await ApiHelper.resendDCVAsync(_orderDetail.order_id))
                {
                    throw new Exception("API request failed");
                }

                btnDCVResend.Tag = null;
                btnDCVResend.IsEnabled = true;

                WindowDialog.showMessage(_mainWindow, R.detail_dcv_resend_success);

                return true;
            }
            catch (System.Exception e)
            {
                LogHelper.e("Failed to resend DCV: " + e.Message);
                WindowDialog.showMessage(_mainWindow, R.detail_dcv_resend_error);
                btnDCVResend.Tag = null;
                btnDCVResend.IsEnabled = true;
            }

            return false;
        }

        /// <summary>
        /// After confirmation, creates a new key pair and CSR as createCSR does and sends it as a
        /// reissue. On API failure the new request certificate is removed. On success the reload
        /// shows the reissue as pending, which hides the reissue and accept buttons and shows the
        /// cancel and DCV buttons.
        /// </summary>
        private async Task<bool> sendReissueAsync()
        {
            if (!WindowDialog.showQuestion(_mainWindow, R.detail_reissue_confirm, R.btn_send, R.btn_cancel))
            {
                return false;
            }

            btnReissue.IsEnabled = false;
            btnReissue.Tag = R.detail_reissuing;

            try
            {
                string csr = createCSR();
                if (csr == null)
                {
                    throw new Exception("Could not create CSR");
                }

                if (!await ApiHelper.sendReissueAsync(_orderDetail.order_id, csr))
                {
                    deleteRequestCert(getRequestCert());
                    throw new Exception("API request failed");
                }

                btnReissue.Tag = null;
                btnReissue.IsEnabled = true;

                WindowDialog.showMessage(_mainWindow, R.detail_reissue_success);

                await loadDetailAsync(_orderDetail.order_id, _productDefinitions);
                _mainWindow.reloadOrdersAsyncFireAndForget();

                return true;
            }
            catch (System.Exception e)
            {
                LogHelper.e("Failed to send reissue request: " + e.Message);
                WindowDialog.showMessage(_mainWindow, R.detail_reissue_error);
                btnReissue.Tag = null;
                btnReissue.IsEnabled = true;
            }

            return false;
        }

        /// <summary>
        /// After confirmation, cancels the reissue on the server first. Only then is the request
        /// certificate deleted, if one exists, so a failed cancel keeps the key for a later accept.
        /// </summary>
        private async Task<bool> sendReissueCancelAsync()
        {
            if (!WindowDialog.showQuestion(_mainWindow, R.detail_reissue_cancel_confirm, R.btn_ok, R.btn_cancel))
            {
                return false;
            }

            btnReissueCancel.IsEnabled = false;
            btnReissueCancel.Tag = R.detail_reissue_cancelling;

            try
            {
                if (!await ApiHelper.sendReissueCancelAsync(_orderDetail.order_id))
                {
                    throw new Exception("API request failed");
                }

                X509Certificate2 requestCert = getRequestCert();
                if (requestCert != null)
                {
                    deleteRequestCert(requestCert);
                }

                btnReissueCancel.Tag = null;
                btnReissueCancel.IsEnabled = true;

                WindowDialog.showMessage(_mainWindow, R.detail_reissue_cancel_success);

                await loadDetailAsync(_orderDetail.order_id, _productDefinitions);
                _mainWindow.reloadOrdersAsyncFireAndForget();

                return true;
            }
            catch (System.Exception e)
            {
                LogHelper.e("Failed to send reissue cancellation request: " + e.Message);
                WindowDialog.showMessage(_mainWindow, R.detail_reissue_cancel_error);
                btnReissueCancel.Tag = null;
                btnReissueCancel.IsEnabled = true;
            }

            return false;
        }

        /// <summary>
        /// Returns the REQUEST-store certificate whose subject contains both the order's domain and
        /// its order id as text, choosing the latest NotBefore when several match. The match is by
        /// substring. It returns null when none matches or the store cannot be read.
        /// </summary>
        private X509Certificate2 getRequestCert()
        {
            try
            {
                X509Store store = new X509Store(CERT_STORE_REQUEST, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);


                X509Certificate2 latestRequest = null;
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (cert.Subject.Contains(_orderDetail.domain) && cert.Subject.Contains(_orderDetail.order_id.ToString()))
                    {
                        if ((latestRequest == null) || (latestRequest.NotBefore < cert.NotBefore))
                        {
                            latestRequest = cert;
                        }
                    }
                }

                store.Close();

                return latestRequest;
            }
            catch (System.Exception e)
            {
                LogHelper.e("Failed to check for request certificate: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Removes the given certificate from the REQUEST store; errors are logged and return
        /// false.
        /// </summary>
        private bool deleteRequestCert(X509Certificate2 cert)
        {
            try
            {
                using (X509Store store = new X509Store(CERT_STORE_REQUEST, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);

                    store.Remove(cert);

                    store.Close();
                }

                return true;
            }
            catch (System.Exception e)
            {
                LogHelper.e("Failed to delete request certificate: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// True only if a request certificate exists and still carries its private key, which
        /// acceptCSRAsync needs.
        /// </summary>
        private bool hasRequestCreated()
        {
            X509Certificate2 cert = getRequestCert();
            if (cert == null)
            {
                return false;
            }

            return cert.HasPrivateKey;
        }

        /// <summary>
        /// Encodes the DER request as base64 in lines of 64 characters between PEM markers. For 150
        /// characters the loop writes 64, 64 and 22: at i = 128 the end is min(192, 150) = 150, so
        /// 22 remain. The footer has no trailing newline.
        /// </summary>
        private string createPemEncodedRequest(CertificateRequest request)
        {
            var contents = request.CreateSigningRequest();
            var builder = new StringBuilder();
            builder.AppendLine("-----BEGIN CERTIFICATE REQUEST-----");
            string base64csr = Convert.ToBase64String(contents);
            const int lineLength = 64;
            for (int i = 0; i < base64csr.Length; i += lineLength)
            {
                int length = Math.Min(i + lineLength, base64csr.Length);
                builder.AppendLine(base64csr.Substring(i, length - i));
            }

            builder.Append("-----END CERTIFICATE REQUEST-----");
            return builder.ToString();
        }
    }
}

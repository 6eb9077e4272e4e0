/*
 * Shows the personal certificates of the current user and of the local machine in two lists, with
 * details for the selected one, and lets the user install a .pfx or .cer file into either store or
 * remove a certificate. loadCerts fills both lists and runs again after every successful change.
 * installCertificate and removeCertificate return the caught exception instead of throwing. The
 * handle* methods then report the result, or, for the machine store without admin rights, try to
 * restart elevated with arguments describing the same operation. findAndRemoveCertificate searches
 * only the lists that loadCerts last filled.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using lanvozo.Properties;
using R = lanvozo.Properties.ResourceStrings;

namespace lanvozo
{
    /// <summary>
    /// Interaction logic for ControlCertificates.xaml
    /// </summary>
    public partial class ControlCertificates : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Owning window, used to go back to the order list and as the owner of the install options
        /// dialog.
        /// </summary>
        MainWindow _mainWindow;

        /// <summary>
        /// One list row: display strings computed once at construction for binding, plus the
        /// certificate itself, which removal and thumbprint lookup need.
        /// </summary>
        private class CertificateInfo
        {
            public X509Certificate2 certificate;

            public string issuedTo {get;set;}
            public string issuedBy {get;set;}
            public string validFrom {get;set;}
            public string validTo {get;set;}
            public string serial {get;set;}

            public CertificateInfo(X509Certificate2 certificate)
            {
                this.certificate = certificate;
                // The false argument gives the subject's simple name; the true on the next line
                // gives the issuer's.
                this.issuedTo = certificate.GetNameInfo(X509NameType.SimpleName, false);
                this.issuedBy = certificate.GetNameInfo(X509NameType.SimpleName, true);
                this.validFrom = certificate.GetEffectiveDateString();
                this.validTo = certificate.GetExpirationDateString();
                this.serial = certificate.SerialNumber;
            }
        }


        public ControlCertificates(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;

            loadCerts();
        }

        /// <summary>
        /// Each store is read in its own try block, so a failure on one still lets the other list
        /// load. Each pass assigns a new List, so any previous selection is dropped.
        /// </summary>
        private void loadCerts()
        {
            // Handle user certificates
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                var certs = new List<CertificateInfo>();
                foreach (X509Certificate2 certificate in store.Certificates) {
                    certs.Add(new CertificateInfo(certificate));
                }
                store.Close();

                // Hidden first so that an empty or error message from an earlier load disappears
                // on reload.
                tUserInfo.Visibility = Visibility.Hidden;

                lvUserCerts.ItemsSource = certs;
                // An empty store shows a message instead of a blank list.
                if(certs.Count == 0)
                {
                    tUserInfo.Text = R.main_certs_empty;
                    tUserInfo.Visibility = Visibility.Visible;
                }
            }
            catch(Exception)
            {
                // Clearing the source keeps rows from an earlier successful load from staying
                // visible after an error.
                lvUserCerts.ItemsSource = null;
                tUserInfo.Text = R.main_certs_error;
                tUserInfo.Visibility = Visibility.Visible;
            }

            // Handle machine certificates
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                var certs = new List<CertificateInfo>();
                foreach (X509Certificate2 certificate in store.Certificates) {
                    certs.Add(new CertificateInfo(certificate));
                }
                store.Close();

                tMachineInfo.Visibility = Visibility.Hidden;

                lvMachineCerts.ItemsSource = certs;
                if(certs.Count == 0)
                {
                    tMachineInfo.Text = R.main_certs_empty;
                    tMachineInfo.Visibility = Visibility.Visible;
                }
            }
            catch(Exception)
            {
                lvMachineCerts.ItemsSource = null;
                tMachineInfo.Text = R.main_certs_error;
                tMachineInfo.Visibility = Visibility.Visible;
            }
        }

        private void onClickBack(object sender, RoutedEventArgs e)
        {
            _mainWindow.showOrderList();
        }

        private void onClickReload(object sender, RoutedEventArgs e)
        {
            loadCerts();
        }

        private void onClickOpen(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            // Label and pattern form a single dialog filter entry covering both extensions.
            dlg.Filter = R.main_filter_certificates + "|*.pfx;*.cer";

            if(dlg.ShowDialog() == true)
            {
                // Case-insensitive, so "CERT.PFX" also counts as a pfx file; the result only
                // configures the options control.
                bool pfxCert = dlg.FileName.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase);

                var dlgOpts = new WindowDialog(_mainWindow, 0);
                dlgOpts.setTitle(R.certopts_title);
                dlgOpts.setPositiveButton(R.btn_ok);
                dlgOpts.setNegativeButton(R.btn_cancel);

                ControlCertOpts certOpts = new ControlCertOpts(pfxCert);
                dlgOpts.setContent(certOpts);

                // Nothing is installed unless the options dialog is confirmed.
                if(dlgOpts.ShowDialog() == true)
                {
                    // The password may be null, which makes installCertificate take the import
                    // path without a password.
                    handleInstallCertificate(dlg.FileName, certOpts.getPassword(), certOpts.getForMachine());
                }
            }
        }

        /// <summary>
        /// Public so the same install can run again from outside this control. The elevated restart
        /// passes path, password and target through ParamsHelper.getArgsInstallCert.
        /// </summary>
        public void handleInstallCertificate(string certPath, string certPwd, bool machine)
        {
            var err = installCertificate(certPath, certPwd, machine);
            if(err == null)
            {
                // Reloaded before the message box, so the list already shows the new certificate
                // behind it.
                loadCerts();
                MessageBox.Show(R.main_install_success);
            }
            else
            {
                // Retry with elevation
                if(machine && !ParamsHelper.hasAdminRights())
                {
                    if(ParamsHelper.restartWithAdminRights(ParamsHelper.getArgsInstallCert(certPath, certPwd, machine)))
                    {
                        return;
                    }
                }

                MessageBox.Show(err.Message, R.main_error_install);
            }
        }

        /// <summary>
        /// Returns null on success, or the exception thrown by loading the file or writing the
        /// store.
        /// </summary>
        private Exception installCertificate(string certPath, string certPwd, bool machine)
        {
            try
            {
                X509Certificate2 cert;

                // With a password the key-set flag follows the target store, machine or user, and
                // PersistKeySet keeps the private key stored after import.
                if(certPwd != null)
                {
                    cert = new X509Certificate2(certPath, certPwd,
                        (machine ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet) | X509KeyStorageFlags.PersistKeySet);
                }
                else
                {
                    // Without a password, the whole file is read into a byte array and imported
                    // with no password.
                    cert = new X509Certificate2();

                    using (var fs = new FileStream(certPath, FileMode.Open, FileAccess.Read))
                    {
                        int length = (int)fs.Length;
                        var pfxData = new byte[length];
                        length = fs.Read(pfxData, 0, length);
                        cert.Import(pfxData);
                    }
                }

                // The target store follows the same flag as the key set; ReadWrite is required for
                // Add.
                using (X509Store store = new X509Store(StoreName.My,
                        machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);

                    store.Add(cert);

                    store.Close();
                }

                return null;
            }
            catch(Exception ex)
            {
                return ex;
            }
        }

        private void onClickUserRemove(object sender, RoutedEventArgs e)
        {
            removeSelectedCertificate(false);
        }

        private void onClickMachineRemove(object sender, RoutedEventArgs e)
        {
            removeSelectedCertificate(true);
        }

        /// <summary>
        /// Only a No answer cancels. After Yes, an empty selection returns without doing anything.
        /// </summary>
        private void removeSelectedCertificate(bool machine)
        {
            if(MessageBox.Show(R.main_remove_confirm,
                R.main_ctx_remove, MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }

            var list = machine ? lvMachineCerts : lvUserCerts;

            if(list.SelectedItem == null)
            {
                return;
            }

            var certInfo = (CertificateInfo)list.SelectedItem;

            handleRemoveCertificate(certInfo.certificate, machine);
        }

        /// <summary>
        /// Looks up the first loaded item whose Thumbprint equals certThumb exactly; if none
        /// matches, nothing happens.
        /// </summary>
        public void findAndRemoveCertificate(string certThumb, bool machine)
        {
            var list = machine ? lvMachineCerts : lvUserCerts;

            foreach(CertificateInfo item in list.ItemsSource)
            {
                var cert = item.certificate;
                if(cert.Thumbprint == certThumb)
                {
                    handleRemoveCertificate(cert, machine);
                    return;
                }
            }
        }

        /// <summary>
        /// Same reporting and elevation pattern as handleInstallCertificate, with the certificate
        /// passed to getArgsDeleteCert.
        /// </summary>
        private void handleRemoveCertificate(X509Certificate2 certificate, bool machine)
        {
            var err = removeCertificate(certificate, machine);
            if(err == null)
            {
                loadCerts();
                MessageBox.Show(R.main_remove_success);
            }
            else
            {
                // Retry with elevation
                if(machine && !ParamsHelper.hasAdminRights())
                {
                    if(ParamsHelper.restartWithAdminRights(ParamsHelper.getArgsDeleteCert(certificate, machine)))
                    {
                        return;
                    }
                }

                MessageBox.Show(err.Message, R.main_error_remove);
            }
        }

        /// <summary>
        /// Returns null on success or the caught exception; the store must be opened ReadWrite for
        /// Remove.
        /// </summary>
        private Exception removeCertificate(X509Certificate2 certificate, bool machine)
        {
            try
            {
                using (var store = new X509Store(StoreName.My,
                    machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);

                    store.Remove(certificate);

                    store.Close();
                }

                return null;
            }
            catch(Exception e)
            {
                return e;
            }
        }


        /// <summary>
        /// When a reload replaces ItemsSource the selection becomes null, and showDetails then
        /// hides the details grid.
        /// </summary>
        private void userCertsSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var certInfo = (CertificateInfo)lvUserCerts.SelectedItem;
            showDetails(certInfo, false);
        }

        private void machineCertsSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var certInfo = (CertificateInfo)lvMachineCerts.SelectedItem;
            showDetails(certInfo, true);
        }

        private void showDetails(CertificateInfo certInfo, bool machine)
        {
            var grid = machine ? gMachineDetails : gUserDetails;
            grid.Visibility = certInfo != null ? Visibility.Visible : Visibility.Hidden;

            // Only the grid's visibility is changed when nothing is selected; the old texts stay
            // in place but hidden.
            if(certInfo == null) return;
            
            if(machine) {
                tMachineIssuedTo.Text = certInfo.issuedTo;
                tMachineIssuedBy.Text = certInfo.issuedBy;
                tMachineValidFrom.Text = certInfo.validFrom;
                tMachineValidTo.Text = certInfo.validTo;
                tMachineSerial.Text = certInfo.serial;
            }
            else {
                tUserIssuedTo.Text = certInfo.issuedTo;
                tUserIssuedBy.Text = certInfo.issuedBy;
                tUserValidFrom.Text = certInfo.validFrom;
                tUserValidTo.Text = certInfo.validTo;
                tUserSerial.Text = certInfo.serial;
            }
        }
    }
}

/*
 * Edits the API key and the interface language. A key can be applied only when it differs from the
 * stored one and is exactly 100 characters; applying saves it, hands it to ApiHelper, returns to
 * the order list and reloads the orders. A language change asks for a restart: Yes saves the
 * choice, starts a new instance and shuts this one down, and Cancel reverts the selection.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using lanvozo.api;
using lanvozo.Properties;
using R = lanvozo.Properties.ResourceStrings;

namespace lanvozo
{
    /// <summary>
    /// Interaction logic for ControlSettings.xaml
    /// </summary>
    public partial class ControlSettings : System.Windows.Controls.UserControl
    {
        private string _apiKey;
        private MainWindow _mainWindow;

        public ControlSettings(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;

            // The key as loaded here; it is not updated after applying.
            _apiKey = RegHelper.getApiKey();
            editApiKey.Text = _apiKey;

            checkApiKeyValidity();

            cbLanguage.ItemsSource = LangHelper.list;
            cbLanguage.SelectedIndex = LangHelper.currentLanguage;
        }

        private async void onClickApplyApiKey(object sender, RoutedEventArgs e)
        {
            // Disabled so the key cannot be applied again while the call is awaited.
            btnApplyApiKey.IsEnabled = false;

            RegHelper.setApiKey(editApiKey.Text);
            await ApiHelper.setApiKeyAsync(editApiKey.Text);

            _mainWindow.showOrderList();
            _mainWindow.reloadOrdersAsyncFireAndForget();
        }

        private void onTextChangedApiKey(object sender, TextChangedEventArgs e)
        {
            checkApiKeyValidity();
        }

        private void checkApiKeyValidity()
        {
            // For example, a 99-character key keeps the button disabled, while a different
            // 100-character key enables it.
            btnApplyApiKey.IsEnabled = _apiKey != editApiKey.Text && editApiKey.Text.Length == 100;
        }

        private void onLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also stops the handler from acting on the initial assignment and on the revert
            // below, both of which set the current index.
            if(cbLanguage.SelectedIndex == LangHelper.currentLanguage) return;

            var restart = WindowDialog.showQuestion(_mainWindow,
                R.settings_language_change, R.btn_restart, R.btn_cancel);

            if(restart)
            {
                RegHelper.setLanguage(LangHelper.list[cbLanguage.SelectedIndex].code);

                Process.Start(System.Windows.Application.ResourceAssembly.Location);
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                // Setting this raises the handler again, and the guard at its top returns.
                cbLanguage.SelectedIndex = LangHelper.currentLanguage;
            }
            
        }

        private void onClickSystemCertificates(object sender, RoutedEventArgs e)
        {
            _mainWindow.showSystemCertificates();
            // Closes the window hosting these settings after switching the main window.
            Window.GetWindow(this).Close();
        }
    }
}

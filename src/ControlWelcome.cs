/*
 * Welcome screen step: takes an API key from the text box, shows an error dialog unless it is
 * exactly 100 characters long, then stores it in the registry and in the API client and switches
 * the main window to the order list.
 */
using lanvozo.api;
using System.Windows;
using System.Windows.Controls;

namespace lanvozo
{
    public partial class ControlWelcome : UserControl
    {
        private MainWindow _mainWindow;

        public ControlWelcome(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
        }

        private async void onClickApiKeyAdd(object sender, RoutedEventArgs e)
        {
            string key = editApiKey.Text;
            if (key.Length != 100)
            {
                WindowDialog.showMessage(_mainWindow, Properties.ResourceStrings.settings_apikey_error);
                return;
            }

            RegHelper.setApiKey(key);
            await ApiHelper.setApiKeyAsync(editApiKey.Text);

            _mainWindow.showOrderList();
        }
    }
}

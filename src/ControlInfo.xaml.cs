/*
 * Shows the running assembly's version and, when a newer version is reported, an update message
 * and a button that starts the update through the main window.
 */
#region

using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

#endregion

namespace lanvozo
{
	public partial class ControlInfo : UserControl
	{
		#region Constructor

		public ControlInfo(MainWindow mainWindow)
		{
			InitializeComponent();
			_mainWindow = mainWindow;

			Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
			txtVersion.Text = string.Format(Properties.ResourceStrings.info_app_version,
				assemblyVersion.Major + "." + assemblyVersion.Minor + "." + assemblyVersion.Build);

			checkForUpdate();
		}

		#endregion

		#region Methods

		private void checkForUpdate()
		{
			// The check runs only once, at construction, so the panel does not change while this
			// screen stays open.
			if (UpdateHelper.isUpdateAvailable())
			{
				txtUpdate.Text =
					string.Format(Properties.ResourceStrings.info_app_update_message, UpdateHelper.getAvailableVersion());
				panelUpdate.Visibility = Visibility.Visible;
			}
			else
			{
				// Hidden, unlike Collapsed, keeps the panel's space in the layout.
				panelUpdate.Visibility = Visibility.Hidden;
			}
		}

		#endregion

		#region Events

		private async void onClickUpdate(object sender, RoutedEventArgs e)
		{
			await _mainWindow.updateAsync(Window.GetWindow(this));
		}

		#endregion

		#region Member Variables

		private MainWindow _mainWindow;

		#endregion
	}
}

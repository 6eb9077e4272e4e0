/*
 * Shows built-in help text in an embedded browser, sends clicked links to the system's default
 * handler instead, and returns to the screen it was given when Back is clicked. Once loaded, it
 * shows its popup only while the host window is active and repositions it whenever that window
 * moves or resizes.
 */
#region

using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;
using lanvozo.Properties;

#endregion

namespace lanvozo
{
	public partial class ControlHelp : UserControl
	{
		#region Constructor

		public ControlHelp(MainWindow mainWindow, UserControl previousControl)
		{
			InitializeComponent();
			_mainWindow = mainWindow;
			_previousControl = previousControl;
			browser.NavigateToString(ResourceStrings.help_content);
		}

		#endregion

		#region Events

		private void onClickBack(object sender, System.Windows.RoutedEventArgs e)
		{
			_mainWindow.showControl(_previousControl);
		}

		private void onLoaded(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.Window mainWindow = System.Windows.Window.GetWindow(layout);
			if (mainWindow == null)
			{
				return;
			}

			// The popup is a window of its own: it opens with the help screen and closes once the
			// screen is left, and the window's handlers are let go then, so activating the window
			// later doesn't bring it back.
			popup.IsOpen = true;
			EventHandler onDeactivated = (ss, ee) => popup.IsOpen = false;
			EventHandler onActivated = (ss, ee) => popup.IsOpen = true;
			EventHandler onLocationChanged = (ss, ee) => bumpPopup();
			System.Windows.SizeChangedEventHandler onSizeChanged = (ss, ee) => bumpPopup();
			Unloaded += (ss, ee) =>
			{
				popup.IsOpen = false;
				mainWindow.Deactivated -= onDeactivated;
				mainWindow.Activated -= onActivated;
				mainWindow.LocationChanged -= onLocationChanged;
				mainWindow.SizeChanged -= onSizeChanged;
			};
			mainWindow.Deactivated += onDeactivated;
			mainWindow.Activated += onActivated;
			mainWindow.LocationChanged += onLocationChanged;
			mainWindow.SizeChanged += onSizeChanged;
		}

		private void bumpPopup()
		{
			// A Popup does not follow its owner window by itself; shifting the offset and
			// restoring it makes it recompute its position, queued so it runs after the move or
			// resize is processed.
			layout.Dispatcher.BeginInvoke(new Action(() =>
			{
				popup.HorizontalOffset += 1;
				popup.HorizontalOffset -= 1;
			}));
		}

		private void onNavigatingBrowser(object sender, NavigatingCancelEventArgs e)
		{
			// Loading the help string raises a navigation with no URI or with about:blank; it must
			// pass, or the help text would never appear.
			if (e.Uri == null || e.Uri.ToString().StartsWith("about:blank"))
			{
				return;
			}

			e.Cancel = true;
			Process.Start(e.Uri.ToString());
		}

		#endregion

		#region Member Variables

		private MainWindow _mainWindow;
		private UserControl _previousControl;

		#endregion
	}
}

/*
 * Handles the title-bar buttons of a window template, where each handler acts on the Window that
 * templates the clicked element. The buttons close the window, minimize it, or toggle it between
 * maximized and normal.
 */
using System.Windows;
using System.Windows.Controls;

namespace SyvoMex.Common.Infrastructure.Themes
{
	public partial class WindowStyle : ResourceDictionary
	{
		public WindowStyle()
		{
			this.InitializeComponent();
		}

		private void CloseClick(object sender, RoutedEventArgs e)
		{
			Window window = (Window)((FrameworkElement)sender).TemplatedParent;
			window.Close();
		}

		private void MaximizeRestoreClick(object sender, RoutedEventArgs e)
		{
			Window window = (Window)((FrameworkElement)sender).TemplatedParent;
			if (window.WindowState == WindowState.Normal)
			{
				// Turns off content sizing, lifts the size caps and clears the explicit size so
				// that a maximized window is not held smaller.
				window.SizeToContent = SizeToContent.Manual;
				window.MaxWidth = double.PositiveInfinity;
				window.MaxHeight = double.PositiveInfinity;
				window.Width = double.NaN;
				window.Height = double.NaN;
				window.WindowState = WindowState.Maximized;
			}
			else
			{
				window.WindowState = WindowState.Normal;
			}
		}

		private void MinimizeClick(object sender, RoutedEventArgs e)
		{
			Window window = (Window)((FrameworkElement)sender).TemplatedParent;
			window.WindowState = WindowState.Minimized;
		}
	}
}

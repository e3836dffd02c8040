/*
 * Indents tree items by nesting level: the converter multiplies Length by GetDepth, which recurses
 * through GetParent. GetParent climbs the visual tree past non-item elements until it meets a
 * TreeViewItem or the owning TreeView.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace SyvoMex.Common.Infrastructure.Themes.DarkBlend
{
	public class LeftMarginMultiplierConverter : IValueConverter
	{
		public double Length { get; set; }

		public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			TreeViewItem item = value as TreeViewItem;
			if (item == null)
			{
				// A value that is not a TreeViewItem gets zero margin.
				return new Thickness(0);
			}

			// Example: Length 19 at depth 2 gives a left margin of 38.
			return new Thickness(Length * item.GetDepth(), 0, 0, 0);
		}

		public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new System.NotImplementedException();
		}

	}

	public static class TreeViewItemExtensions
	{
		public static int GetDepth(this TreeViewItem item)
		{
			TreeViewItem parent;
			while ((parent = GetParent(item)) != null)
			{
				return GetDepth(parent) + 1;
			}
			return 0;
		}

		private static TreeViewItem GetParent(TreeViewItem item)
		{
			var parent = VisualTreeHelper.GetParent(item);

			// Stopping at the TreeView makes a root item report no parent, so its depth is 0.
			while (!(parent is TreeViewItem || parent is TreeView))
			{
				if (parent == null) return null;
				parent = VisualTreeHelper.GetParent(parent);
			}

			return parent as TreeViewItem;
		}
	}
}

using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace SyvoMex.Common.Infrastructure.PropertyGridCustomEditors
{
	/// <summary>
	/// A custom editor to handle password editing with Xceed.Wpf.Toolkit.PropertyGrid
	/// </summary>
	class PasswordEditor : ITypeEditor
	{
		#region privates/ctor

		private Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem;
		private PasswordBox passwordBox;

		#endregion privates/ctor

		/// <summary>
		/// Resolves the editor, which is the control that gets displayed when the field is in focus.
		/// </summary>
		/// <param name="propertyItem">will be of type <see cref="Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem"/></param>
		/// <returns>the password box showing the property value</returns>
		public FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
		{
			this.propertyItem = propertyItem;
			this.passwordBox = new PasswordBox
			{
				Password = (string)propertyItem.Value,
			};
			this.passwordBox.LostFocus += OnLostFocus;

			return this.passwordBox;
		}

		/// <summary>
		/// Handle focus lost that would cause the value to change, and let the PropertyGrid know it changed.
		/// </summary>
		/// <param name="sender">Not used</param>
		/// <param name="e">Not used</param>
		private void OnLostFocus(object sender, RoutedEventArgs e)
		{
			if (this.passwordBox.Password.Equals((string)this.propertyItem.Value) == false)
			{
				this.propertyItem.Value = this.passwordBox.Password;
			}
		}
	}
}

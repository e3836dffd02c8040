// Stands in for the Xceed WPF Toolkit CheckListBox: a list box whose items show a check box. The check
// box follows the item's SelectedMemberPath property when one is named, else the item's selection;
// DisplayMemberPath names the text shown.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Xceed.Wpf.Toolkit
{
    public class CheckListBox : ListBox
    {
        public static readonly DependencyProperty SelectedMemberPathProperty = DependencyProperty.Register(
            "SelectedMemberPath", typeof(string), typeof(CheckListBox), new PropertyMetadata(null, (d, e) => ((CheckListBox)d).Items.Refresh()));

        public CheckListBox()
        {
            SelectionMode = SelectionMode.Multiple;
        }

        public string SelectedMemberPath
        {
            get { return (string)GetValue(SelectedMemberPathProperty); }
            set { SetValue(SelectedMemberPathProperty, value); }
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element == item || !(element is ListBoxItem container))
            {
                return;
            }

            var checkBox = new CheckBox { Focusable = false };
            checkBox.SetBinding(ContentControl.ContentProperty, string.IsNullOrEmpty(DisplayMemberPath) ? new Binding { Source = item } : new Binding(DisplayMemberPath) { Source = item });
            checkBox.SetBinding(
                ToggleButton.IsCheckedProperty,
                string.IsNullOrEmpty(SelectedMemberPath)
                    ? new Binding("IsSelected") { Source = container, Mode = BindingMode.TwoWay }
                    : new Binding(SelectedMemberPath) { Source = item, Mode = BindingMode.TwoWay });
            container.ContentTemplate = null;
            container.ContentTemplateSelector = null;
            container.Content = checkBox;
        }

        /// <summary>Checks every item.</summary>
        public new void SelectAll()
        {
            SetAllChecked(true);
        }

        /// <summary>Unchecks every item.</summary>
        public void UnSelectAll()
        {
            SetAllChecked(false);
        }

        private void SetAllChecked(bool isChecked)
        {
            if (string.IsNullOrEmpty(SelectedMemberPath))
            {
                if (isChecked)
                {
                    base.SelectAll();
                }
                else
                {
                    UnselectAll();
                }

                return;
            }

            foreach (object item in Items)
            {
                item.GetType().GetProperty(SelectedMemberPath)?.SetValue(item, isChecked);
            }

            // items that do not report the change are shown again
            Items.Refresh();
        }
    }
}

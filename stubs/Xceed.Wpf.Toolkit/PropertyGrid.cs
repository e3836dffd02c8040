// Stands in for the Xceed WPF Toolkit PropertyGrid: shows the selected object's browsable public
// properties as rows (PropertyItem) grouped by Category, ordered by PropertyOrder, labelled with
// DisplayName and described by Description; honours ReadOnly, ExpandableObject and [Editor] with an
// ITypeEditor; edits write back to the object and raise PropertyValueChanged. A list is edited in the
// toolkit's collection editor, in its plainest form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    public delegate void PropertyValueChangedEventHandler(object sender, PropertyValueChangedEventArgs e);

    public class PropertyValueChangedEventArgs : RoutedEventArgs
    {
        public PropertyValueChangedEventArgs(RoutedEvent routedEvent, object source, object oldValue, object newValue)
            : base(routedEvent, source)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }

        public object NewValue { get; }
    }

    public class PropertyGrid : UserControl
    {
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register(
            "SelectedObject", typeof(object), typeof(PropertyGrid), new PropertyMetadata(null, OnSelectedObjectChanged));

        public static readonly RoutedEvent SelectedObjectChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedObjectChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(PropertyGrid));

        public static readonly RoutedEvent PropertyValueChangedEvent = EventManager.RegisterRoutedEvent(
            "PropertyValueChanged", RoutingStrategy.Bubble, typeof(PropertyValueChangedEventHandler), typeof(PropertyGrid));

        private readonly StackPanel rows = new StackPanel();
        private readonly TextBlock descriptionName = new TextBlock { FontWeight = FontWeights.Bold };
        private readonly TextBlock descriptionText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// Only the rows and a description area are built; the toolkit's grid also shows a header
        /// with the object's name and type, sort buttons and a search box, none of which exist
        /// here.
        /// </summary>
        public PropertyGrid()
        {
            Grid.SetIsSharedSizeScope(rows, true);
            var descriptionPanel = new StackPanel { Margin = new Thickness(4), MinHeight = 48 };
            descriptionPanel.Children.Add(descriptionName);
            descriptionPanel.Children.Add(descriptionText);
            DockPanel.SetDock(descriptionPanel, Dock.Bottom);
            var dock = new DockPanel();
            dock.Children.Add(descriptionPanel);
            dock.Children.Add(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = dock;
        }

        public event RoutedPropertyChangedEventHandler<object> SelectedObjectChanged
        {
            add { AddHandler(SelectedObjectChangedEvent, value); }
            remove { RemoveHandler(SelectedObjectChangedEvent, value); }
        }

        public event PropertyValueChangedEventHandler PropertyValueChanged
        {
            add { AddHandler(PropertyValueChangedEvent, value); }
            remove { RemoveHandler(PropertyValueChangedEvent, value); }
        }

        public object SelectedObject
        {
            get { return GetValue(SelectedObjectProperty); }
            set { SetValue(SelectedObjectProperty, value); }
        }

        /// <summary>The top-level rows, in display order.</summary>
        public IList<PropertyItem> Properties { get; } = new List<PropertyItem>();

        private static void OnSelectedObjectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (PropertyGrid)d;
            grid.BuildRows(e.NewValue);
            grid.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, SelectedObjectChangedEvent));
        }

        private void BuildRows(object selectedObject)
        {
            foreach (PropertyItem item in Properties)
            {
                item.Detach();
            }

            Properties.Clear();
            rows.Children.Clear();
            ShowDescription(null);
            if (selectedObject == null)
            {
                return;
            }

            foreach (IGrouping<string, PropertyItem> category in CreateItems(selectedObject).GroupBy(i => i.Category).OrderBy(g => g.Key, StringComparer.CurrentCulture))
            {
                var panel = new StackPanel();
                var expander = new Expander { Header = category.Key, IsExpanded = true, Content = panel, FontWeight = FontWeights.Bold };
                Action updateExpander = () => expander.Visibility = panel.Children.Cast<UIElement>().Any(r => r.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
                foreach (PropertyItem item in category)
                {
                    item.FontWeight = FontWeights.Normal;
                    item.VisibilityChanged = updateExpander;
                    Properties.Add(item);
                    panel.Children.Add(item);
                }

                rows.Children.Add(expander);
            }
        }

        /// <summary>One row per browsable property of the object, ordered by PropertyOrder then display name.</summary>
        internal IEnumerable<PropertyItem> CreateItems(object instance)
        {
            return TypeDescriptor.GetProperties(instance)
                .Cast<PropertyDescriptor>()
                .Where(p => p.IsBrowsable)
                .Select(p => new PropertyItem(this, instance, p))
                .OrderBy(i => i.PropertyOrder)
                .ThenBy(i => i.DisplayName, StringComparer.CurrentCulture)
                .ToList();
        }

        internal void ShowDescription(PropertyItem item)
        {
            descriptionName.Text = item?.DisplayName?.Trim() ?? string.Empty;
            descriptionText.Text = item?.Description ?? string.Empty;
        }

        internal void OnPropertyValueChanged(PropertyItem item, object oldValue, object newValue)
        {
            RaiseEvent(new PropertyValueChangedEventArgs(PropertyValueChangedEvent, item, oldValue, newValue));
        }
    }

    /// <summary>One row of the grid: the property's name, its editor and its value, kept in step with the object.</summary>
    public class PropertyItem : ContentControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(object), typeof(PropertyItem), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register(
            "DisplayName", typeof(string), typeof(PropertyItem), new PropertyMetadata(null));

        private readonly PropertyGrid grid;
        private bool refreshing;

        static PropertyItem()
        {
            // A hidden row gives up its space, and its category is hidden once no row of it is visible.
            VisibilityProperty.OverrideMetadata(typeof(PropertyItem), new PropertyMetadata(
                Visibility.Visible,
                (d, e) => ((PropertyItem)d).VisibilityChanged?.Invoke(),
                (d, v) => (Visibility)v == Visibility.Hidden ? Visibility.Collapsed : v));
        }

        internal PropertyItem(PropertyGrid grid, object instance, PropertyDescriptor descriptor)
        {
            this.grid = grid;
            Instance = instance;
            PropertyDescriptor = descriptor;
            DisplayName = descriptor.DisplayName;
            Focusable = false;
            DataContext = this;
            PropertyOrder = (descriptor.Attributes[typeof(PropertyOrderAttribute)] as PropertyOrderAttribute)?.Order ?? int.MaxValue;
            IsExpandable = descriptor.Attributes[typeof(ExpandableObjectAttribute)] != null;
            Refresh();
            if (instance is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged += OnInstancePropertyChanged;
            }

            PreviewMouseDown += (s, e) => grid.ShowDescription(this);
            IsKeyboardFocusWithinChanged += (s, e) => { if (IsKeyboardFocusWithin) grid.ShowDescription(this); };
            Content = BuildRow();
        }

        public object Instance { get; }

        public PropertyDescriptor PropertyDescriptor { get; }

        public string PropertyName => PropertyDescriptor.Name;

        public Type PropertyType => PropertyDescriptor.PropertyType;

        public string Category => PropertyDescriptor.Category;

        public string Description => PropertyDescriptor.Description;

        public int PropertyOrder { get; }

        public bool IsReadOnly => PropertyDescriptor.IsReadOnly;

        public bool IsExpandable { get; }

        /// <summary>The PropertyGrid this row belongs to.</summary>
        public FrameworkElement ParentElement => grid;

        /// <summary>The control that edits the value.</summary>
        public FrameworkElement Editor { get; private set; }

        /// <summary>The rows of an expandable value's own properties.</summary>
        public IList<PropertyItem> Properties { get; } = new List<PropertyItem>();

        public string DisplayName
        {
            get { return (string)GetValue(DisplayNameProperty); }
            set { SetValue(DisplayNameProperty, value); }
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        internal Action VisibilityChanged { get; set; }

        private FrameworkElement BuildRow()
        {
            var label = new TextBlock { Margin = new Thickness(2, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center, ToolTip = Description };
            label.SetBinding(TextBlock.TextProperty, new Binding("DisplayName") { Source = this });
            var border = new Border { Padding = new Thickness(1) };
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { Source = this });

            if (IsExpandable && Value != null)
            {
                var panel = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
                // Nested rows get the grid as their ParentElement, whereas in the toolkit a nested
                // row's ParentElement is the row that holds it.
                foreach (PropertyItem item in grid.CreateItems(Value))
                {
                    Properties.Add(item);
                    panel.Children.Add(item);
                }

                border.Child = new Expander { Header = label, Content = panel };
                return border;
            }

            Editor = CreateEditor();
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "PropertyName" });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(Editor, 1);
            row.Children.Add(label);
            row.Children.Add(Editor);
            border.Child = row;
            return border;
        }

        /// <summary>The [Editor] type when it is an ITypeEditor, else a check box, a list of enum values or a text box.</summary>
        private FrameworkElement CreateEditor()
        {
            Type editorType = PropertyDescriptor.Attributes.OfType<EditorAttribute>()
                .Select(a => Type.GetType(a.EditorTypeName))
                .FirstOrDefault(t => t != null && typeof(ITypeEditor).IsAssignableFrom(t));
            if (editorType != null)
            {
                return ((ITypeEditor)Activator.CreateInstance(editorType, true)).ResolveEditor(this);
            }

            // Numbers, dates and other plain values fall through to the text box below, where the
            // typed text is converted on commit; the toolkit gives numbers and dates their own
            // up-down editors instead.
            var binding = new Binding("Value") { Source = this, Mode = IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay, ConverterCulture = CultureInfo.CurrentCulture };
            Type type = Nullable.GetUnderlyingType(PropertyType) ?? PropertyType;
            if (type == typeof(bool))
            {
                var checkBox = new CheckBox { IsEnabled = !IsReadOnly, VerticalAlignment = VerticalAlignment.Center };
                checkBox.SetBinding(CheckBox.IsCheckedProperty, binding);
                return checkBox;
            }

            if (type.IsEnum)
            {
                var comboBox = new ComboBox { ItemsSource = Enum.GetValues(type), IsEnabled = !IsReadOnly };
                comboBox.SetBinding(ComboBox.SelectedItemProperty, binding);
                return comboBox;
            }

            if (!IsReadOnly && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var button = new Button { Content = "(Collection)", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 90 };
                button.Click += (s, e) => new CollectionEditor(this).ShowDialog();
                return button;
            }

            // a value that cannot be typed as text (objects, read-only lists) is shown but not edited
            var textBox = new TextBox { IsReadOnly = IsReadOnly || (type != typeof(string) && !PropertyDescriptor.Converter.CanConvertFrom(typeof(string))) };
            textBox.SetBinding(TextBox.TextProperty, binding);
            return textBox;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PropertyItem)d).Commit(e.OldValue);
        }

        /// <summary>Writes an edited value to the object (converting text to the property's type); a refused value is replaced by the object's own.</summary>
        private void Commit(object oldValue)
        {
            if (refreshing || IsReadOnly)
            {
                return;
            }

            try
            {
                object value = Value;
                if (value is string text && PropertyType != typeof(string) && PropertyType != typeof(object))
                {
                    value = PropertyDescriptor.Converter.ConvertFrom(null, CultureInfo.CurrentCulture, text);
                }

                PropertyDescriptor.SetValue(Instance, value);
            }
            catch (Exception)
            {
                // not a valid value for the property: the object keeps its value
            }

            Refresh();
            if (!Equals(oldValue, Value))
            {
                grid.OnPropertyValueChanged(this, oldValue, Value);
            }
        }

        private void Refresh()
        {
            refreshing = true;
            try
            {
                Value = PropertyDescriptor.GetValue(Instance);
            }
            finally
            {
                refreshing = false;
            }
        }

        private void OnInstancePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != PropertyName)
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                Refresh();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(Refresh));
            }
        }

        internal void Detach()
        {
            if (Instance is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged -= OnInstancePropertyChanged;
            }

            foreach (PropertyItem item in Properties)
            {
                item.Detach();
            }
        }
    }

    /// <summary>
    /// The collection editor: the list's items, Add and Remove, and a property grid for the selected item.
    /// Its edits go to the list of the edited object.
    /// </summary>
    internal class CollectionEditor : Window
    {
        internal CollectionEditor(PropertyItem item)
        {
            Title = item.DisplayName?.Trim();
            Width = 900;
            Height = 600;
            Owner = GetWindow(item);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Type itemType = item.PropertyType.GetGenericArguments()[0];
            var items = new ListBox { Margin = new Thickness(4), MinWidth = 200 };
            if (item.Value is IList list)
            {
                foreach (object entry in list)
                {
                    items.Items.Add(entry);
                }
            }

            var grid = new PropertyGrid();
            items.SelectionChanged += (s, e) => grid.SelectedObject = items.SelectedItem;
            Closed += (s, e) => grid.SelectedObject = null;

            var add = new Button { Content = "Add", MinWidth = 70, Margin = new Thickness(0, 0, 4, 0) };
            // Add always makes one item of the list's element type with its parameterless
            // constructor; the toolkit's collection editor lets the user pick the new item's type
            // from a list.
            add.Click += (s, e) =>
            {
                if (item.Value == null)
                {
                    item.Value = Activator.CreateInstance(item.PropertyType);
                }

                object entry = Activator.CreateInstance(itemType);
                ((IList)item.Value).Add(entry);
                items.Items.Add(entry);
                items.SelectedItem = entry;
            };
            var remove = new Button { Content = "Remove", MinWidth = 70 };
            remove.Click += (s, e) =>
            {
                object entry = items.SelectedItem;
                if (entry != null)
                {
                    ((IList)item.Value).Remove(entry);
                    items.Items.Remove(entry);
                }
            };
            // This single closing button keeps every change already made; the toolkit's dialog
            // instead has OK and Cancel, and buttons to move an item up or down.
            var close = new Button { Content = "Close", MinWidth = 90, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
            close.Click += (s, e) => Close();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 4, 4, 0), Children = { add, remove } };
            DockPanel.SetDock(buttons, Dock.Top);
            var left = new DockPanel { Children = { buttons, items } };
            DockPanel.SetDock(left, Dock.Left);
            DockPanel.SetDock(close, Dock.Bottom);
            Content = new DockPanel { Children = { close, left, grid } };
        }
    }
}

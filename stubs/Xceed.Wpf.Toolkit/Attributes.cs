// Stands in for the Xceed WPF Toolkit: the PropertyGrid attributes (Xceed.Wpf.Toolkit.PropertyGrid.Attributes)
// and the editor interface (Xceed.Wpf.Toolkit.PropertyGrid.Editors) that the settings entities and editors use.
using System;
using System.Windows;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    /// <summary>Position of a property within its category; lower comes first.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class PropertyOrderAttribute : Attribute
    {
        public PropertyOrderAttribute(int order)
        {
            Order = order;
        }

        public int Order { get; }
    }

    /// <summary>The property's value is shown as a nested list of its own properties.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
    public class ExpandableObjectAttribute : Attribute
    {
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors
{
    /// <summary>A custom editor named by [Editor(typeof(X), typeof(X))]; returns the control shown for the property.</summary>
    public interface ITypeEditor
    {
        FrameworkElement ResolveEditor(PropertyItem propertyItem);
    }
}

// Stands in for Prism (Prism.Mvvm): the AutoWireViewModel attached property, which gives a view
// "<ns>.Views.<Name>View" the view model "<ns>.ViewModels.<Name>ViewModel" as its DataContext, made by the container.
using System;
using System.ComponentModel;
using System.Windows;

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty =
            DependencyProperty.RegisterAttached("AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator),
                new PropertyMetadata(null, AutoWireViewModelChanged));

        public static bool? GetAutoWireViewModel(DependencyObject obj)
        {
            return (bool?)obj.GetValue(AutoWireViewModelProperty);
        }

        public static void SetAutoWireViewModel(DependencyObject obj, bool? value)
        {
            obj.SetValue(AutoWireViewModelProperty, value);
        }

        private static void AutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(d))
                return;
            bool? value = (bool?)e.NewValue;
            if (value != true)
                return;
            FrameworkElement view = d as FrameworkElement;
            if (view == null)
                return;
            Type viewModelType = ViewModelLocationProvider.GetViewModelType(view.GetType());
            if (viewModelType == null)
                return;
            view.DataContext = ViewModelLocationProvider.CreateViewModel(viewModelType);
        }
    }

    public static class ViewModelLocationProvider
    {
        private static Func<Type, object> defaultViewModelFactory = Activator.CreateInstance;

        // The bootstrapper points this at the container.
        public static void SetDefaultViewModelFactory(Func<Type, object> factory)
        {
            defaultViewModelFactory = factory;
        }

        internal static object CreateViewModel(Type viewModelType)
        {
            return defaultViewModelFactory(viewModelType);
        }

        internal static Type GetViewModelType(Type viewType)
        {
            string viewName = viewType.FullName.Replace(".Views.", ".ViewModels.");
            string suffix = viewName.EndsWith("View", StringComparison.Ordinal) ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(viewName + suffix);
        }
    }
}

/*
 * Supplies the view's header text and, once loaded, sets the star-trail option's label and enabled
 * state from licence flags on the view model taken in the constructor.
 */
using SyvoMex.Modules.Main.ViewModels;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;

namespace SyvoMex.Modules.Main.Views
{
  /// <summary>
  /// Interaction logic for UtilitiesView.xaml
  /// </summary>
  [ViewSortHint("5")]
  public partial class UtilitiesView : System.Windows.Controls.UserControl
  {
    private UtilitiesViewModel utilitiesViewModel;

    public UtilitiesView()
    {
      InitializeComponent();
      // Read once here, so the Loaded handler uses this reference rather than the current
      // DataContext.
      utilitiesViewModel = (UtilitiesViewModel)this.DataContext;
    }

    public string HeaderInfo
    {
      get
      {
        return ResourceStore.LookupString(34443);
      }
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // A valid licence outside evaluation keeps the markup's label, and only a missing licence
      // outside evaluation disables the option.
      if (utilitiesViewModel.HasValidLicense)
      {
        if (utilitiesViewModel.IsEvaluation)
        {
          RadioButtonStarTrails.Content = ResourceStore.LookupString(34437);
        }
      }
      else
      {
        RadioButtonStarTrails.Content = ResourceStore.LookupString(34437);

        if (!utilitiesViewModel.IsEvaluation)
        {
          RadioButtonStarTrails.IsEnabled = false;
        }
      }
    }
  }
}

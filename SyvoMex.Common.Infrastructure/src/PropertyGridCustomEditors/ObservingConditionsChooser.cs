/*
 * Opens the ASCOM ObservingConditions chooser with the existing source string preselected and
 * returns whatever string the chooser yields.
 */
using ASCOM.DriverAccess;

namespace SyvoMex.Common.Infrastructure.PropertyGridCustomEditors
{
    internal static class ObservingConditionsChooser
    {
       internal static string GetObservingConditionsSourceStringFromAscomChooser(string existingSourceString)
        {
            return ObservingConditions.Choose(existingSourceString);
        }
    }
}

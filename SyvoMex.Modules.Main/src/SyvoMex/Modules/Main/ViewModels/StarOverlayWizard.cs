/*
 * The star overlay wizard kept by the Utilities tab. The wizard's work (image, star matching, mapping
 * and saving the overlay parameters) is done by StarOverlayWizardView and its view model on their
 * own tab, so this holds no state of its own.
 */
namespace SyvoMex.Modules.Main.ViewModels
{
    internal class StarOverlayWizard
    {
    }
}

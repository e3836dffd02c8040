/*
 * Finds attached cameras for five camera families and, on load, preselects one when exactly one is
 * found. Each OnLoad method awaits its family's search method. That method raises IsBusy, clears
 * the family's list, awaits that family's selector for a new list, stores it and lowers IsBusy.
 * The OnLoad methods are async void, so callers cannot await them. With zero or several cameras,
 * the QHY, ZWO and SvBony selections are reset, while the Altair and Sx selections keep their
 * earlier value.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Prism.Mvvm;

namespace SyvoMex.Modules.Main.ViewModels
{
    public partial class RunViewModel : BindableBase
    {
        private async void SearchForQhyCamerasOnLoad()
        {
            // Cleared before the search so an earlier choice is not kept while the list is
            // rebuilt.
            SelectedQhyCameraId = string.Empty;
            await SearchForQhyCameras();

            // With zero or several cameras the user has to pick; for example, two found cameras
            // leave the selection empty.
            if (AvailableQhyCameras.Count == 1)
            {
                SelectedQhyCameraId = AvailableQhyCameras.First().Key;
            }
            else
            {
                SelectedQhyCameraId = string.Empty;
            }
        }

        private async void SearchForZwoCamerasOnLoad()
        {
            // Reset to -1 before searching, the same value used below when the count is not one.
            SelectedZwoCameraId = -1;
            await SearchForZwoCameras();

            if (AvailableZwoCameras.Count == 1)
            {
                SelectedZwoCameraId = AvailableZwoCameras.First().Key;
            }
            else
            {
                SelectedZwoCameraId = -1;
            }
        }

        private async void SearchForSvBonyCamerasOnLoad()
        {
            SelectedSvBonyCameraId = -1;
            await SearchForSvBonyCameras();

            if (AvailableSvBonyCameras.Count == 1)
            {
                SelectedSvBonyCameraId = AvailableSvBonyCameras.First().Key;
            }
            else
            {
                SelectedSvBonyCameraId = -1;
            }
        }

        private async void SearchForAltairCamerasOnLoad()
        {
            // Unlike the QHY, ZWO and SvBony methods, nothing is reset here, so with zero or
            // several cameras any earlier Altair choice remains.
            await SearchForAltairCameras();

            if (AvailableAltairCameras.Count == 1)
            {
                SelectedAltairCameraId = AvailableAltairCameras.First().Key;
            }
        }

        private async void SearchForSxCamerasOnLoad()
        {
            await SearchForSxCameras();

            if (AvailableSxCameras.Count == 1)
            {
                // The Sx selection is a handle taken from the entry's key.
                SelectedSxCameraHandle = AvailableSxCameras.First().Key;
            }
        }

        private async Task SearchForQhyCameras(bool isAutoStart = false)
        {
            IsBusy = true;
            // The list stays null while the selector runs and is replaced only after it returns.
            AvailableQhyCameras = null;

            // The OnLoad methods call this with the default false for isAutoStart, which is passed
            // on to the selector unchanged.
            var cameras = await qhyCameraSelector.BuildSelectionListAsync(isAutoStart);

            AvailableQhyCameras = cameras;
            IsBusy = false;
        }

        private async Task SearchForZwoCameras(bool isAutoStart = false)
        {
            IsBusy = true;
            AvailableZwoCameras = null;

            var cameras = await zwoCameraSelector.BuildSelectionListAsync(isAutoStart);

            AvailableZwoCameras = cameras;
            IsBusy = false;
        }

        private async Task SearchForSvBonyCameras(bool isAutoStart = false)
        {
            IsBusy = true;
            AvailableSvBonyCameras = null;

            var cameras = await svBonyCameraSelector.BuildSelectionListAsync(isAutoStart);

            AvailableSvBonyCameras = cameras;
            IsBusy = false;
        }

        private async Task SearchForAltairCameras(bool isAutoStart = false)
        {
            // Here the list is cleared before IsBusy is raised, the reverse of the QHY, ZWO and
            // SvBony order. The end state is the same.
            AvailableAltairCameras = null;
            IsBusy = true;

            var cameras = await altairCameraSelector.BuildSelectionListAsync(isAutoStart);

            AvailableAltairCameras = cameras;
            IsBusy = false;
        }

        private async Task SearchForSxCameras(bool isAutoStart = false)
        {
            AvailableSxCameras = null;
            IsBusy = true;

            var cameras = await sxCameraSelector.BuildSelectionListAsync(isAutoStart);

            AvailableSxCameras = cameras;
            IsBusy = false;
        }
    }
}

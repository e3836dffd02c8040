/*
 * View model of the settings tab: the property grid edits a copy that shares nothing with the current
 * settings, so that edits take effect on Save only; Save validates the copy, saves it as the current
 * settings and raises the settings change, so that the other tabs and services take it up. The
 * licence flags decide which PRO settings the grid lets the user edit.
 */
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace SyvoMex.Modules.Main.ViewModels
{
    public class SettingsViewModel : BindableBase
    {
        private readonly ISettingsService settingsService;
        private SettingsEntity settingsEntity;
        private bool isBusy;

        public SettingsViewModel(IEventAggregator eventAggregator, ISettingsService settingsService)
        {
            this.settingsService = settingsService;

            HasValidLicense = settingsService.HasValidLicense;
            IsEvaluation = settingsService.IsEvaluation;

            SaveSettingsCommand = new DelegateCommand(OnSaveSettings, () => !IsBusy && SettingsEntity != null);

            // show settings saved elsewhere (other tabs, services)
            eventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe(x => SettingsEntity = x?.GetDeepClone(), ThreadOption.UIThread);

            SettingsEntity = settingsService.CurrentSettings?.GetDeepClone();
        }

        public ICommand SaveSettingsCommand { get; private set; }

        /// <summary>
        /// The settings shown and edited in the property grid.
        /// </summary>
        public SettingsEntity SettingsEntity
        {
            get { return settingsEntity; }
            set
            {
                SetProperty(ref settingsEntity, value);
                (SaveSettingsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        public bool HasValidLicense { get; private set; }

        public bool IsEvaluation { get; private set; }

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                SetProperty(ref isBusy, value);
                (SaveSettingsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        private async void OnSaveSettings()
        {
            var settingsToSave = SettingsEntity;
            if (!settingsService.CheckSettingsValid(settingsToSave, out List<string> validationViolations, true))
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("The settings were not saved:" + Environment.NewLine + string.Join(Environment.NewLine, validationViolations),
                    "Invalid Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IsBusy = true;
            try
            {
                await settingsService.SaveSettingsAsync(settingsToSave, updateCurrentSettings: true, updateAppResources: true, targetDirectory: null,
                    createBackupFile: true, raiseSettingsChanged: true);
            }
            catch (Exception ex)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("Unable to save settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            IsBusy = false;
        }
    }
}

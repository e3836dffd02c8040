using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using Prism.Events;
using Prism.Mvvm;
using System;

namespace SyvoMex.Modules.Main.ViewModels
{
    /// <summary>
    /// This class provides the logic for notifications.
    /// </summary>
    public class NotificationViewModel : BindableBase
    {
        /// <summary>
        /// This backing field stores the notification message to be displayed.
        /// </summary>
        private string notificationMessage;

        /// <summary>
        /// This backing field stores the notification details to be displayed.
        /// </summary>
        private string notificationDetails;

        /// <summary>
        /// This backing field stores the flag that determines if the view should be visible.
        /// </summary>
        private bool showView;

        /// <summary>
        /// This constructor creates a new instance of the <see cref="NotificationViewModel"/> class.
        /// </summary>
        /// <param name="eventAggregator">This service allows distributed publishers and subscribers communication.</param>
        /// <param name="settingsService">This service is used to access current settings.</param>
        public NotificationViewModel(IEventAggregator eventAggregator, ISettingsService settingsService)
        {
            eventAggregator.GetEvent<NotificationEvent>().Subscribe(OnNotification, ThreadOption.UIThread);
            eventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe(OnSettingsUpdated, ThreadOption.UIThread);
            // always call this method at least once
            OnSettingsUpdated(settingsService.CurrentSettings);
        }

        /// <summary>
        /// This method is called when the currents settings are updated.
        /// </summary>
        /// <param name="settings">These are the updated settings.</param>
        private void OnSettingsUpdated(SettingsEntity settings)
        {
            ShowView = settings.ManageDetectionFolder || settings.ManageOriginalsFolder || settings.ManageProcessingFolder;
        }

        /// <summary>
        /// Gets or sets the notification message to be displayed.
        /// </summary>
        public string NotificationMessage
        {
            get { return notificationMessage; }
            set { SetProperty(ref notificationMessage, value); }
        }
        
        /// <summary>
        /// Gets or sets the notification details to be displayed.
        /// </summary>
        public string NotificationDetails
        {
            get { return notificationDetails; }
            set { SetProperty(ref notificationDetails, value); }
        }

        /// <summary>
        /// Gets or sets the flag that determines if the view should be visible.
        /// </summary>
        public bool ShowView
        {
            get { return showView; }
            set { SetProperty(ref showView, value); }
        }

        /// <summary>
        /// This method is called when the application publishes a notification event.
        /// </summary>
        /// <param name="notification">This is the notification contents.</param>
        private void OnNotification(Tuple<string, string> notification)
        {
            // update the current notification
            NotificationMessage = notification.Item1;
            NotificationDetails = notification.Item2;
        }
    }
}

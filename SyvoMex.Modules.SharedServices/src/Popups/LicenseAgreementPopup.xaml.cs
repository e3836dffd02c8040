/*
 * Shows the licence text and records whether Accept or Decline closed the window, so the caller
 * can read the choice afterwards.
 */
using System.Windows;


namespace SyvoMex.Modules.SharedServices.Popups
{
    /// <summary>
    /// Interaction logic for LicenseAgreementPopup.xaml
    /// </summary>
    public partial class LicenseAgreementPopup : Window
    {
        public LicenseAgreementPopup()
        {
            InitializeComponent();
        }


        private bool _LicenseAccepted;
        /// <summary>
        /// Stays false if the window is closed any other way, such as from the title bar, because
        /// only Accept sets it true.
        /// </summary>
        public bool LicenseAccepted
        {
            get { return _LicenseAccepted; }
            private set { _LicenseAccepted = value; }
        }


        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            LicenseAccepted = true;
            this.Close();
        }

        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            LicenseAccepted = false;
            this.Close();
        }
    }
}

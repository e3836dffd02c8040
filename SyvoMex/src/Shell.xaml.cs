/*
 * The main window that holds the regions; created by the Bootstrapper.
 */
using System.Windows;

namespace SyvoMex
{
    public partial class Shell : Window
    {
        public Shell()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind of the main window. Each transfer button opens a file dialog and, only when the user
 * confirms it, runs the matching SystemViewModel command with the chosen path as its parameter.
 */
using System.Windows;
using LorbeLio.ViewModel;
using Microsoft.Win32;

namespace LorbeLio
{
    /// <summary>
    /// Binds to SystemViewModel; the transfer buttons ask for a file first and hand its path to
    /// the command.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This works only once App has set DataContext to a SystemViewModel; any other DataContext
        /// makes the cast throw.
        /// </summary>
        private SystemViewModel ViewModel => (SystemViewModel) DataContext;

        private void TransmitUpgrade_Click(object sender, RoutedEventArgs e)
        {
            Execute(new OpenFileDialog { Filter = "Upgrade package (*.zip)|*.zip" }, ViewModel.TransmitUpgradeCommand);
        }

        private void TransmitConfiguration_Click(object sender, RoutedEventArgs e)
        {
            // No filter is set, so any file may be chosen as configuration data.
            Execute(new OpenFileDialog(), ViewModel.TransmitConfigurationCommand);
        }

        private void ReceiveConfiguration_Click(object sender, RoutedEventArgs e)
        {
            Execute(new SaveFileDialog { FileName = ViewModel.ConfigurationDataDefaultName },
                ViewModel.ReceiveConfigurationCommand);
        }

        private void ReceiveDataLog_Click(object sender, RoutedEventArgs e)
        {
            Execute(new SaveFileDialog { FileName = ViewModel.DataLogDefaultName, Filter = "CSV file (*.csv)|*.csv" },
                ViewModel.ReceiveDataLogCommand);
        }

        private void Execute(FileDialog dialog, Command command)
        {
            // ShowDialog gives a nullable bool; cancelling or closing gives false, and the command
            // is then not run.
            if (dialog.ShowDialog(this) == true)
            {
                command.Execute(dialog.FileName);
            }
        }
    }
}

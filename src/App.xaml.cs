using System;
using System.Linq;
using System.Windows;
using LorbeLio.Model;
using LorbeLio.ViewModel;
using Windows.Devices.Bluetooth;

namespace LorbeLio
{
    /// <summary>
    /// Reads the switches -debug and -nozipcheck, looks for a Bluetooth LE adapter and shows the
    /// main window.
    /// </summary>
    public partial class App : Application
    {
        private async void App_OnStartup(object sender, StartupEventArgs e)
        {
            AppState.Instance.DebugFlagSet = e.Args.Contains("-debug");
            AppState.Instance.NoZipCheckSet = e.Args.Contains("-nozipcheck");

            BluetoothAdapter adapter = await BluetoothAdapter.GetDefaultAsync();
            bool le = adapter != null && adapter.IsLowEnergySupported;

            new MainWindow { DataContext = new SystemViewModel(AppState.Instance, le) }.Show();
        }
    }
}

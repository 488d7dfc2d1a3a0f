/*
 * Startup reads appsettings.json from the executable's folder into LauncherSettings and builds the
 * view model from it. It then shows the main window bound to that view model and tries to restore
 * a saved session.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using RenleTec.Launcher.App.Models;
using RenleTec.Launcher.App.ViewModels;

namespace RenleTec.Launcher.App;

public partial class App : Application
{
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        var viewModel = new MainViewModel(JsonSerializer.Deserialize<LauncherSettings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))!);
        new MainWindow { DataContext = viewModel }.Show();
        await viewModel.TryRestoreSessionAsync();
    }
}

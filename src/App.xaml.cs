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
        var settings = JsonSerializer.Deserialize<LauncherSettings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))!;
        var viewModel = new MainViewModel(settings);
        new MainWindow { DataContext = viewModel }.Show();
        await viewModel.TryRestoreSessionAsync();
    }
}

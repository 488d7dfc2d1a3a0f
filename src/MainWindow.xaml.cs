/*
 * Main window code-behind that copies every PasswordBox change into the view model's Password,
 * because PasswordBox.Password cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using RenleTec.Launcher.App.ViewModels;

namespace RenleTec.Launcher.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private void OnPasswordChanged(object sender, RoutedEventArgs e) =>
        ((MainViewModel)DataContext).Password = ((PasswordBox)sender).Password;
}

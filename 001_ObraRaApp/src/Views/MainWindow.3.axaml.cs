using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ObraRa.App.ViewModels;
using ObraRa.Core.Licensing;
using ObraRa.Premiere;

namespace ObraRa.App.Views;

public partial class MainWindow : Window
{
    private LicenseLockModal? _licenseLockModal;
    
    /// <summary>
    /// Each handler passes a fixed target key to TryConnect; the XAML wires OnConnectAI and
    /// OnConnectPremiereAI to the connect buttons of the two status rows.
    /// </summary>
    private void OnConnectAI(object? sender, RoutedEventArgs e) => TryConnect("easyai");
    private void OnConnectPR(object? sender, RoutedEventArgs e) => TryConnect("premiere");
    private void OnConnectAME(object? sender, RoutedEventArgs e) => TryConnect("ame");
    private void OnConnectPremiereAI(object? sender, RoutedEventArgs e) => TryConnect("premiere-ai");
}

/*
 * Code-behind of the main window: the two browse buttons open the platform folder picker, and each
 * chosen local path goes to the view model as the game folder or the mods data folder.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Quanonex.Launcher.ViewModels;

namespace Quanonex.Launcher.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>
    /// The cast assumes the DataContext is a MainWindowViewModel, as App assigns it.
    /// </summary>
    MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext!;

    async void BrowseGameDir(object? sender, RoutedEventArgs e)
    {
        if (await PickFolder("Папка игры") is { } path) ViewModel.SetPickedFolder(path);
    }

    async void BrowseGameData(object? sender, RoutedEventArgs e)
    {
        if (await PickFolder("Папка для модов") is { } path) ViewModel.SetPickedDataFolder(path);
    }

    async Task<string?> PickFolder(string title)
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
        // Cancelling the picker gives an empty list, and a folder without a local path gives null;
        // in both cases the view model is left unchanged.
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }
}

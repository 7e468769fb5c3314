namespace Quanonex.Launcher.ViewModels;

// Какой экран окна показан.
public enum Screen { Setup, Home, Settings }

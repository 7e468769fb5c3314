namespace Quanonex.Launcher.Core;

// Где лаунчер держит свои файлы. Окружение читается при каждом обращении,
// так что запуск или тест может переложить папку.
public static class Paths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "quanonex-launcher");

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    // Папка для модов по умолчанию: quanonex/Zomboid в профиле пользователя.
    public static string SuggestGameData() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "quanonex", "Zomboid");
}

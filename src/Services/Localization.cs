/*
 * Translates interface and error texts by using the English text itself as the lookup key in one
 * table. T handles plain texts, and F handles interpolated strings, whose composite format becomes
 * the key. A text that has no entry passes through in English, so a new message shows in English
 * under "ru" until it is added to the table. Language is a settable static that every lookup
 * reads, so the StandIn test base sets it to "en" before comparing messages.
 */
using System.Globalization;

namespace CodexSwitcher.Services;

/// <summary>
/// English texts are the keys; Russian is shown when Language is "ru" and the table has the text.
/// </summary>
internal static class Localization
{
    /// <summary>
    /// The initial value is only ever "ru" or "en". For example, a German UI culture ("de") gives
    /// "en". The value is computed once when the class is first used, so a later change of UI
    /// culture does not affect it. Any string can be assigned afterwards, but T only checks for
    /// "ru", so every other value behaves as English.
    /// </summary>
    public static string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";

    /// <summary>
    /// The lookup is exact and case-sensitive, because the dictionary uses the default string
    /// comparer. Under "ru", T("Cancel") returns the table's entry, but T("cancel") or a text with
    /// an extra trailing space misses and comes back unchanged. Keys that contain {0}-style holes
    /// are returned with the holes unfilled, so those texts must go through F instead.
    /// </summary>
    public static string T(string text) => Language == "ru" && Russian.TryGetValue(text, out var translated) ? translated : text;

    /// <summary>
    /// FormattableString.Format is the text with its holes numbered. For example, $"Switched to
    /// {name}." has the format "Switched to {0}.", which is the table key, and that key's
    /// translation is then filled with the original arguments. The arguments themselves are never
    /// translated, and numbers and dates in them are formatted with the current culture. A format
    /// specifier inside a hole, such as {n:N0}, becomes part of the key. A translation must keep
    /// the same hole indexes, because an index beyond the argument count makes string.Format throw
    /// a FormatException.
    /// </summary>
    public static string F(FormattableString text) => string.Format(CultureInfo.CurrentCulture, T(text.Format), text.GetArguments());

    /// <summary>
    /// The initializer uses indexer assignments, so a repeated key silently overwrites the earlier
    /// entry instead of throwing. Keys include their escape sequences literally. For example, the
    /// long closing-warning key begins with two line breaks, so only a lookup that passes those
    /// same leading breaks finds it.
    /// </summary>
    private static readonly Dictionary<string, string> Russian = new()
    {
        ["Current profile"] = "Текущий профиль",
        ["none recognized"] = "не распознан",
        ["Open / switch"] = "Открыть / переключить",
        ["Manage profiles"] = "Управление профилями",
        ["Start Codex after switching"] = "Запускать Codex после переключения",
        ["OK"] = "ОК",
        ["Cancel"] = "Отмена",
        ["Add"] = "Добавить",
        ["Rename"] = "Переименовать",
        ["Delete"] = "Удалить",
        ["Set as current"] = "Сделать текущим",
        ["Close"] = "Закрыть",
        ["Name the Codex data now in .codex:"] = "Назовите данные Codex, которые сейчас в .codex:",
        ["Name of the new profile:"] = "Имя нового профиля:",
        ["New name of the profile:"] = "Новое имя профиля:",
        ["Delete {0}? Its folder is kept under a new name."] = "Удалить {0}? Его папка сохранится под новым именем.",
        ["{0} was deleted."] = "Профиль {0} удалён.",
        ["{0} was deleted. Its data is kept in {1}"] = "Профиль {0} удалён. Его данные сохранены в {1}",
        ["Switched to {0}."] = "Выбран профиль {0}.",
        ["{0} is already active."] = "Профиль {0} уже активен.",
        ["Switch cancelled."] = "Переключение отменено.",
        ["Recover current profile"] = "Восстановление текущего профиля",
        ["Set {0} as the current profile?\n\nIf its folder is missing, existing .codex data will become this profile. If both contain data, .codex will be saved as a separate Recovered profile. If no data remains, a fresh profile will be created and you will need to sign in."] =
            "Сделать {0} текущим профилем?\n\nЕсли его папки нет, данные из .codex станут этим профилем. Если данные есть в обоих местах, .codex сохранится как отдельный профиль Recovered. Если данных нет, будет создан новый профиль, и потребуется войти заново.",
        ["Confirm account switch"] = "Подтвердите переключение аккаунта",
        ["{0}. Stop Codex and switch to {1}?"] = "{0}. Остановить Codex и переключиться на {1}?",
        ["Codex is open. Its active-task state cannot be guaranteed. Close it and switch to {0}?"] =
            "Codex открыт. Нельзя гарантировать, что он не выполняет задачу. Закрыть его и переключиться на {0}?",
        ["\n\nSwitcher will close ChatGPT and Codex, including tray/background processes. It will try a normal close first, then force-stop any remaining processes after 20 seconds. Unsaved work may be lost and active tasks will be interrupted.\n\nClose the apps and continue?"] =
            "\n\nПрограмма закроет ChatGPT и Codex, включая процессы в трее и в фоне. Сначала она попробует закрыть их обычным способом, а через 20 секунд принудительно остановит оставшиеся процессы. Несохранённая работа может быть потеряна, активные задачи будут прерваны.\n\nЗакрыть приложения и продолжить?",
        ["Some Codex processes are still running. Switching was cancelled."] = "Некоторые процессы Codex всё ещё работают. Переключение отменено.",
        ["ChatGPT or Codex restarted before switching. No profile folders were changed. Please retry."] =
            "ChatGPT или Codex запустились снова до переключения. Папки профилей не изменены. Повторите попытку.",
        ["Codex is not running"] = "Codex не запущен",
        ["Codex is waiting for approval"] = "Codex ждёт подтверждения",
        ["Codex appears to be working on a task"] = "Похоже, Codex выполняет задачу",
        ["Codex is open"] = "Codex открыт",
        ["Could not link {0} to {1} (error {2})."] = "Не удалось связать {0} с {1} (ошибка {2}).",
        ["Path does not exist: {0}"] = "Путь не существует: {0}",
        ["The current profile is already recognized."] = "Текущий профиль уже распознан.",
        ["That name belongs to another saved profile. Enter a different name for the current Codex data."] =
            "Это имя принадлежит другому сохранённому профилю. Введите другое имя для текущих данных Codex.",
        [".codex points to an unrecognized existing folder. Use Manage profiles to recover it without moving its data."] =
            ".codex указывает на нераспознанную существующую папку. Восстановите её через «Управление профилями», не перемещая данные.",
        ["Profile '{0}' has an invalid storage directory."] = "У профиля '{0}' недопустимая папка хранения.",
        ["{0} is currently a link or junction. Restore it to a normal directory before setup."] =
            "{0} сейчас является ссылкой. Перед настройкой верните обычную папку.",
        ["The generated profile path already exists: {0}"] = "Созданный путь профиля уже существует: {0}",
        ["The selected profile no longer exists."] = "Выбранный профиль больше не существует.",
        ["The .codex folder or link is unrecognized. It has not been changed."] = "Папка или ссылка .codex не распознана. Она не изменена.",
        ["The selected profile folder is missing or invalid."] = "Папка выбранного профиля отсутствует или недействительна.",
        ["Active Codex directory is missing: {0}"] = "Активная папка Codex отсутствует: {0}",
        ["Target profile directory is missing: {0}"] = "Папка целевого профиля отсутствует: {0}",
        ["Cannot switch safely because {0} already exists. No folders were changed."] =
            "Нельзя безопасно переключиться, потому что {0} уже существует. Папки не изменены.",
        ["Profile folder is missing or is itself a link: {0}"] = "Папка профиля отсутствует или сама является ссылкой: {0}",
        ["A current profile is already recognized. Use Open / switch."] = "Текущий профиль уже распознан. Используйте «Открыть / переключить».",
        ["The selected profile no longer exists. Add a new profile first."] = "Выбранный профиль больше не существует. Сначала добавьте новый профиль.",
        ["The selected profile path is a file or link. It has not been changed."] = "Путь выбранного профиля является файлом или ссылкой. Он не изменён.",
        ["The selected profile folder has invalid metadata. It has not been changed."] = "У папки выбранного профиля неверные метаданные. Она не изменена.",
        [".codex is a file. Move it to a backup location first."] = ".codex является файлом. Сначала переместите его в резервное место.",
        ["The profile folder is itself a link."] = "Папка профиля сама является ссылкой.",
        ["Profile metadata does not match."] = "Метаданные профиля не совпадают.",
        ["The last profile cannot be deleted. You can rename it."] = "Последний профиль нельзя удалить. Его можно переименовать.",
        ["Switch to another profile before deleting this one."] = "Перед удалением этого профиля переключитесь на другой.",
        ["The profile path is a file or link. It has not been changed."] = "Путь профиля является файлом или ссылкой. Он не изменён.",
        ["Profile metadata does not match: {0}"] = "Метаданные профиля не совпадают: {0}",
        ["Profile name must contain between 1 and 40 characters."] = "Имя профиля должно содержать от 1 до 40 символов.",
        ["Profile name cannot contain control characters."] = "Имя профиля не может содержать управляющие символы.",
        ["A profile named '{0}' already exists."] = "Профиль с именем '{0}' уже существует."
    };
}

/*
 * Automatically answers one Revit dialog: when a local-copy conflict dialog is about to show and
 * the StampLocalCopyOnConflict setting is on, it picks the second command link. Start attaches a
 * handler to DialogBoxShowing once, guarded by a lock and a started flag, and Stop detaches it.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RalteVio.Services;

/// <summary>
/// При конфликте с локальной копией (файл уже есть, создать новый нельзя) автоматически
/// выбирает второй вариант ответа в диалоге, если это разрешено в настройках.
/// </summary>
internal static class DuplicateLocalCopyService
{
    private static readonly object Gate = new();
    private static UIControlledApplication? _application;
    private static bool _started;

    /// <summary>
    /// Calls made while already started are ignored, so the handler is never attached twice.
    /// </summary>
    public static void Start(UIControlledApplication application)
    {
        if (application is null)
            return;

        lock (Gate)
        {
            if (_started)
                return;

            _application = application;
            _application.DialogBoxShowing += OnDialogBoxShowing;
            _started = true;
        }
    }

    public static void Stop()
    {
        lock (Gate)
        {
            if (!_started || _application is null)
                return;

            _application.DialogBoxShowing -= OnDialogBoxShowing;
            _application = null;
            _started = false;
        }
    }

    private static void OnDialogBoxShowing(object? sender, DialogBoxShowingEventArgs e)
    {
        try
        {
            // Settings are reloaded for every dialog, so a changed option takes effect on the next
            // dialog without restarting.
            if (e is null || !new RevitUiSettingsStore().Load().StampLocalCopyOnConflict)
                return;
            if (!IsDuplicateLocalCopyDialog(e))
                return;

            e.OverrideResult((int)TaskDialogResult.CommandLink2);
        }
        catch
        {
            // Не мешаем штатному диалогу Revit при сбое модуля.
        }
    }

    /// <summary>
    /// Accepted when the dialog id looks right. Otherwise the task dialog message must mention a
    /// local copy, an existing file and creating a new one, all three together, in Russian or
    /// English.
    /// </summary>
    internal static bool IsDuplicateLocalCopyDialog(DialogBoxShowingEventArgs args)
    {
        if (args is null)
            return false;

        if (LooksLikeLocalCopyDialogId(args.DialogId ?? string.Empty))
            return true;

        string message = (args as TaskDialogShowingEventArgs)?.Message ?? string.Empty;
        if (string.IsNullOrWhiteSpace(message))
            return false;

        bool mentionsLocalCopy = Contains(message, "локальной копии")
                                 || Contains(message, "локальную копию")
                                 || Contains(message, "local copy")
                                 || Contains(message, "local file");
        bool mentionsExisting = Contains(message, "уже существует")
                                || Contains(message, "already exists")
                                || Contains(message, "already exist");
        bool mentionsCreateNew = Contains(message, "создания новой")
                                 || Contains(message, "создание новой")
                                 || Contains(message, "create a new")
                                 || Contains(message, "creating a new")
                                 || Contains(message, "attempting to create");

        return mentionsLocalCopy && mentionsExisting && mentionsCreateNew;
    }

    /// <summary>
    /// The id must name a local copy or local file and also hint at a conflict; either part alone
    /// is not enough.
    /// </summary>
    private static bool LooksLikeLocalCopyDialogId(string dialogId)
    {
        if (string.IsNullOrEmpty(dialogId))
            return false;

        bool localCopyId = Contains(dialogId, "Local_Copy")
                           || Contains(dialogId, "Local_File")
                           || Contains(dialogId, "Create_New_Local")
                           || Contains(dialogId, "Create_Local");
        bool existingConflict = Contains(dialogId, "Exist")
                                || Contains(dialogId, "Duplicate")
                                || Contains(dialogId, "Already");
        return localCopyId && existingConflict;
    }

    /// <summary>
    /// Case-insensitive ordinal substring search, independent of the current culture.
    /// </summary>
    private static bool Contains(string value, string fragment) =>
        value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
}

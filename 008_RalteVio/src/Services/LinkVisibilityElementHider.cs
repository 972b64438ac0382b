/*
 * Hides or reveals linked-model elements view by view, using Revit's Idling event as a small state
 * machine. Start checks the input, copies the jobs into a queue and subscribes OnIdling, and each
 * tick then handles one step. Hiding selects a job's references and posts the Hide Elements
 * command. Showing takes three phases per view: API unhide with Reveal Hidden on, a posted unhide
 * command, then Reveal Hidden off. After each posted step the next tick is skipped, and once the
 * queue is empty Finish unsubscribes through Stop and reports the result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RalteVio.UI;

namespace RalteVio.Services;

/// <summary>
/// Скрывает/показывает выбранные элементы связи в основной модели по одному idling-шагу на вид.
/// Не перебирает категории и не меняет Visibility основной модели — только элементы из References.
/// </summary>
internal static class LinkVisibilityElementHider
{
    /// <summary>
    /// Messages about views that failed or were skipped; Start clears them and Finish copies them
    /// into the final report.
    /// </summary>
    private static readonly List<string> Notes = new();

    /// <summary>Возможные имена ribbon-команды показа выбранных элементов.</summary>
    private static readonly string[] UnhideCommandIds =
    {
        "ID_UNHIDE_ELEMENTS",
        "ID_UNHIDE_ELEMENT",
        "ID_VIEW_UNHIDE_ELEMENTS",
        "ID_BUTTON_UNHIDE_ELEMENTS",
        "ID_BUTTON_UNHIDE",
        "ID_UNHIDE",
        "ID_TEMPHIDE_UNHIDE",
        "ID_UNHIDE_CATEGORY",
    };

    /// <summary>
    /// Shared state of one run, kept only between Start and Stop; a new Start discards any run
    /// still in progress.
    /// </summary>
    private static UIApplication? _uiApplication;
    private static Queue<LinkVisibilityJob>? _jobs;
    private static LinkVisibilityJob? _activeJob;
    private static View? _activeView;
    private static bool _hide;
    /// <summary>
    /// Step of the current show job: 0 activates the view and unhides by API, 1 posts the unhide
    /// command, 2 turns Reveal Hidden off and releases the job.
    /// </summary>
    private static int _showPhase;
    /// <summary>
    /// Set after a posted command or a phase step so that OnIdling skips exactly one tick.
    /// </summary>
    private static bool _waitingAfterPost;
    /// <summary>
    /// Running total shown in the report; Start resets it, Stop does not.
    /// </summary>
    private static int _postedCount;

    public static void Start(UIApplication? uiApplication, IList<LinkVisibilityJob>? jobs, bool hide)
    {
        // Any previous handler is detached first, so two runs never share the Idling event and old
        // queued jobs are dropped.
        Stop();

        // On empty input only a notice appears; the handler is never attached, so Finish does not
        // run.
        if (uiApplication == null || jobs == null || jobs.Count == 0)
        {
            NoticeWindow.Show(uiApplication?.MainWindowHandle ?? nint.Zero,
                "Видимость связей",
                "Нечего менять.");
            return;
        }

        if (hide)
        {
            // Hide mode checks the command up front, so an unavailable command gives one message
            // instead of one note per view.
            var hideCommand = HideCommand();
            if (hideCommand == null || !uiApplication.CanPostCommand(hideCommand))
            {
                NoticeWindow.Show(uiApplication.MainWindowHandle,
                    "Видимость связей",
                    "Revit не дал команду «Скрыть элементы».");
                return;
            }
        }

        _uiApplication = uiApplication;
        // The queue copies the caller's list, so later changes to that list do not affect this
        // run.
        _jobs = new Queue<LinkVisibilityJob>(jobs);
        _hide = hide;
        _waitingAfterPost = false;
        _postedCount = 0;
        _showPhase = 0;
        _activeJob = null;
        _activeView = null;
        Notes.Clear();

        // Start itself changes nothing in the model; all work continues in OnIdling ticks.
        _uiApplication.Idling += OnIdling;
    }

    private static void Stop()
    {
        // Null before the first Start, so the unsubscribe is guarded.
        if (_uiApplication != null)
        {
            _uiApplication.Idling -= OnIdling;
        }

        _uiApplication = null;
        _jobs = null;
        _activeJob = null;
        _activeView = null;
        _waitingAfterPost = false;
        _showPhase = 0;
    }

    private static void OnIdling(object? sender, IdlingEventArgs e)
    {
        try
        {
            // Asks for the next Idling tick without delay so the queue keeps advancing; a failure
            // is ignored so it cannot stop the run.
            e.SetRaiseWithoutDelay();
        }
        catch
        {
            // ignore
        }

        // A posted command runs only after this handler returns, so one tick is skipped to keep
        // the next job from replacing the selection first.
        if (_waitingAfterPost)
        {
            _waitingAfterPost = false;
            return;
        }

        if (_hide)
        {
            ProcessHide();
            return;
        }

        ProcessShow();
    }

    private static void ProcessHide()
    {
        // One job is handled per tick. With three jobs that all post successfully, ticks 1, 3 and
        // 5 post, ticks 2, 4 and 6 are skipped, and tick 7 reaches Finish.
        if (_jobs == null || _jobs.Count == 0)
        {
            Finish();
            return;
        }

        var job = _jobs.Dequeue();

        // TryActivate already records the note; the job is dropped and no tick is skipped.
        if (!TryActivate(job, out var uiDocument, out _))
        {
            return;
        }

        var hideCommand = HideCommand();
        // This is checked again after the view switch, and a failure only skips this view.
        if (hideCommand == null || !_uiApplication!.CanPostCommand(hideCommand))
        {
            Notes.Add($"Команда скрытия недоступна на виде «{job.ViewName}».");
            return;
        }

        try
        {
            // The posted Hide Elements command acts on the current selection, so the selection
            // must be set before posting.
            uiDocument!.Selection.SetReferences(job.References);
            _uiApplication.PostCommand(hideCommand);
            // The references count as processed once the command is posted; the command's own
            // outcome is not checked.
            _postedCount += job.References.Count;
            _waitingAfterPost = true;
        }
        catch (Exception ex)
        {
            Notes.Add($"Вид «{job.ViewName}»: {ex.Message}");
        }
    }

    private static void ProcessShow()
    {
        // A show job stays in _activeJob across three ticks, so a new job is dequeued only after
        // phase 2 clears it.
        if (_activeJob == null)
        {
            if (_jobs == null || _jobs.Count == 0)
            {
                Finish();
                return;
            }

            _activeJob = _jobs.Dequeue();
            _showPhase = 0;
        }

        if (_showPhase == 0)
        {
            // If the view cannot be opened, the job is dropped and the next tick dequeues another.
            if (!TryActivate(_activeJob, out _, out var view))
            {
                _activeJob = null;
                _activeView = null;
                return;
            }

            _activeView = view;

            // Фаза 0: прямой API (без диалога) + включить Show hidden на виде.
            var unhiddenByApi = TryUnhideByApi(view!, _activeJob.References);
            // Only positive results are added; TryUnhideByApi returns 0 when nothing could be
            // unhidden.
            if (unhiddenByApi > 0)
            {
                _postedCount += unhiddenByApi;
            }

            // Reveal Hidden stays on through phase 1 and is turned off again in phase 2.
            TrySetReveal(view!, true);
            _showPhase = 1;
            _waitingAfterPost = true;
            return;
        }

        if (_showPhase == 1)
        {
            // Фаза 1: PostCommand «Показать выделенные элементы».
            var uiDocument = _uiApplication!.ActiveUIDocument;
            // Phase 1 is best effort: when no command is found or it cannot be posted, the phase
            // still advances and only the API result of phase 0 remains.
            var unhideCommand = FindUnhideCommand(_uiApplication);
            if (uiDocument != null && unhideCommand != null && _uiApplication.CanPostCommand(unhideCommand))
            {
                try
                {
                    uiDocument.Selection.SetReferences(_activeJob!.References);
                    _uiApplication.PostCommand(unhideCommand);
                    // This adds to what phase 0 counted: for 2 references with both ids valid,
                    // phase 0 can count 4 ids and this adds 2, giving 6.
                    _postedCount += _activeJob.References.Count;
                }
                catch (Exception ex)
                {
                    Notes.Add($"Вид «{_activeJob!.ViewName}»: {ex.Message}");
                }
            }

            // The phase advances even after an exception, so a failing view cannot stall the
            // queue.
            _showPhase = 2;
            _waitingAfterPost = true;
            return;
        }

        // Фаза 2: гасим Show hidden.
        if (_activeView != null)
        {
            // Uses the view saved in phase 0; the next tick then starts a new job without a
            // skipped tick.
            TrySetReveal(_activeView, false);
        }

        _activeJob = null;
        _activeView = null;
        _showPhase = 0;
    }

    /// <summary>
    /// Returns false with a note when there is no active document, the id does not resolve to a
    /// view, or the switch throws.
    /// </summary>
    private static bool TryActivate(LinkVisibilityJob job, out UIDocument? uiDocument, out View? view)
    {
        uiDocument = _uiApplication!.ActiveUIDocument;
        var doc = uiDocument?.Document;
        // The view is looked up in the currently active document, so a view id from another
        // document does not resolve here.
        view = doc?.GetElement(job.ViewId) as View;

        if (uiDocument == null || view == null)
        {
            Notes.Add($"Вид «{job.ViewName}» недоступен.");
            return false;
        }

        try
        {
            // The view is switched only when it differs from the active one, so consecutive jobs
            // on the same view cause no view change.
            if (uiDocument.ActiveView == null || uiDocument.ActiveView.Id != view.Id)
            {
                uiDocument.ActiveView = view;
            }

            return true;
        }
        catch (Exception ex)
        {
            Notes.Add($"Не удалось открыть вид «{job.ViewName}»: {ex.Message}");
            return false;
        }
    }

    /// <summary>ElementId — хост линка; LinkedElementId — элемент в связанной модели. Пробуем оба сразу.</summary>
    private static int TryUnhideByApi(View view, IList<Reference>? references)
    {
        // The set removes duplicates; for example, several references into one link instance add
        // its host id only once.
        var ids = new HashSet<ElementId>();
        foreach (var r in references ?? Array.Empty<Reference>())
        {
            if (r == null)
            {
                continue;
            }

            if (r.ElementId != null && r.ElementId != ElementId.InvalidElementId)
            {
                ids.Add(r.ElementId);
            }

            // LinkedElementId is read under its own guard, so a failing reference still
            // contributes its ElementId.
            try
            {
                if (r.LinkedElementId != null && r.LinkedElementId != ElementId.InvalidElementId)
                {
                    ids.Add(r.LinkedElementId);
                }
            }
            catch
            {
                // ignore
            }
        }

        if (ids.Count == 0)
        {
            return 0;
        }

        // The whole set is tried in one transaction first. If that fails, each id is tried alone
        // so valid ids still succeed; for example, 3 ids with one rejected give 2.
        var batch = TryUnhideSet(view, ids);
        if (batch > 0)
        {
            return batch;
        }

        var ok = 0;
        foreach (var id in ids)
        {
            if (TryUnhideSet(view, new HashSet<ElementId> { id }) > 0)
            {
                ok++;
            }
        }

        return ok;
    }

    /// <summary>
    /// Returns the count of ids passed in on success and 0 on any exception; disposing a started
    /// but uncommitted transaction rolls it back.
    /// </summary>
    private static int TryUnhideSet(View view, ICollection<ElementId> ids)
    {
        try
        {
            using var transaction = new Transaction(view.Document, "ZALLAVEL.BIM: показать элементы связи");
            transaction.Start();
            view.UnhideElements(ids);
            transaction.Commit();
            return ids.Count;
        }
        catch
        {
            return 0;
        }
    }

    private static void TrySetReveal(View view, bool on)
    {
        try
        {
            var modes = view.TemporaryViewModes;
            // No transaction is opened when the mode already has the requested value.
            if (modes == null || modes.RevealHiddenElements == on)
            {
                return;
            }

            using var transaction = new Transaction(view.Document, "ZALLAVEL.BIM: скрытые элементы");
            transaction.Start();
            modes.RevealHiddenElements = on;
            transaction.Commit();
        }
        catch
        {
            // ignore
        }
    }

    private static void Finish()
    {
        // State is copied before Stop clears it, so the report uses this run's values.
        var hide = _hide;
        var posted = _postedCount;
        var notes = new List<string>(Notes);
        var mainWindow = _uiApplication?.MainWindowHandle ?? nint.Zero;
        Stop();

        var lines = new List<string>();
        // This branch applies only when nothing was counted and no view left a note.
        if (posted <= 0 && notes.Count == 0)
        {
            lines.Add(hide
                ? "Нечего менять."
                : "Не удалось показать элементы. Включите на виде «Показать скрытые элементы» и снимите скрытие вручную.");
        }
        else
        {
            lines.Add(hide
                ? "Скрыты элементы связи на выбранных видах.\nКатегории основной модели не менялись."
                : "Показаны ранее скрытые элементы связи на выбранных видах.");
            lines.Add($"Обработано элементов: {posted}");
            lines.Add("Отмена (Ctrl+Z) — отдельно на каждый вид.");
        }

        if (notes.Count > 0)
        {
            lines.Add(string.Empty);
            lines.AddRange(notes);
        }

        NoticeWindow.Show(mainWindow, "Видимость связей", string.Join("\n", lines));
    }

    /// <summary>
    /// Returns null when the lookup throws; Start and ProcessHide treat that as the command being
    /// unavailable.
    /// </summary>
    private static RevitCommandId? HideCommand()
    {
        try
        {
            return RevitCommandId.LookupPostableCommandId(PostableCommand.HideElements);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first name that LookupCommandId resolves, whether or not CanPostCommand accepts
    /// it; ProcessShow checks CanPostCommand itself before posting.
    /// </summary>
    private static RevitCommandId? FindUnhideCommand(UIApplication? uiApplication)
    {
        foreach (var id in UnhideCommandIds)
        {
            try
            {
                var command = RevitCommandId.LookupCommandId(id);
                if (command != null)
                {
                    if (uiApplication == null || uiApplication.CanPostCommand(command))
                    {
                        return command;
                    }
                }

                // Команда зарегистрирована, но не во всех контекстах — всё равно пробуем PostCommand.
                if (command != null)
                {
                    return command;
                }
            }
            catch
            {
                // пробуем следующее имя
            }
        }

        return null;
    }
}

/// <summary>
/// One view's work item: the view to activate, its name for notes, and the references to hide or
/// show there.
/// </summary>
internal sealed class LinkVisibilityJob
{
    public ElementId? ViewId { get; set; }
    public string? ViewName { get; set; }
    public List<Reference> References { get; set; } = new();
}

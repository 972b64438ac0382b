/*
 * Runs TaskSubmissionService against a local task server started on a free port, using a catalog
 * written for each test. The same service object follows whatever SignIn last wrote to the account
 * file. Calling SignIn between calls therefore switches the user, drops the token or points at a
 * dead port without building a new service. Tasks carry source data built from the current
 * selection and active view. The tests follow them through listing, comments, attachments, history
 * and rework, and through the offline queue in pending-tasks.json.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Commands;
using RalteVio.Model;
using RalteVio.Services;
using TaskServer.StandIn;

namespace RalteVio.Tests;

// «Создать задачу» and «Статус задачи» below their windows: TaskSubmissionService against the task
// server stand-in, with serverUrl, token and user written into account.json as a sign-in would.
public sealed class TaskSubmissionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-tasks-").FullName;
    /// <summary>
    /// The port is picked for this instance's server. The offline test picks a second free port to
    /// get an address with nothing listening.
    /// </summary>
    private readonly string _url = "http://127.0.0.1:" + TestServers.FreePort();
    private readonly TaskServerStandIn _server;

    public TaskSubmissionTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "roaming")).FullName);
        Environment.SetEnvironmentVariable("RALTEVIO_CURRENT_REVIT_VERSION", "2025");
        var catalog = Path.Combine(_dir, "catalog.json");
        // One project, code ЖД-1, with sections АР and КЖ. The users map gives the only two tokens
        // the server accepts.
        File.WriteAllText(catalog, """
            {"projects": [{"name": "Жилой дом", "code": "ЖД-1", "revit_version": "2025", "sections": ["АР", "КЖ"]}],
             "sections": ["АР", "КЖ", "ОВ"],
             "users": {"token-ivanov": "Иванов И.", "token-petrov": "Петров П."}}
            """);
        _server = new TaskServerStandIn(_url, catalog);
        // Each test starts signed in as Иванов И.
        SignIn("token-ivanov", "Иванов И.");
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("RALTEVIO_CURRENT_REVIT_VERSION", null);
        Directory.Delete(_dir, true);
    }

    private void SignIn(string? token, string? user, string? url = null)
    {
        // The settings folder may not exist yet, and WriteAllText does not create directories.
        Directory.CreateDirectory(Path.GetDirectoryName(ActivationService.SettingsPath)!);
        // Token and user are written as given, even when null. That is how a missing sign-in is
        // simulated. The URL defaults to this instance's server.
        File.WriteAllText(ActivationService.SettingsPath, ActivationService.Write(
            new ActivationService.AccountSettings { ServerUrl = url ?? _url, Token = token, User = user }));
    }

    /// <summary>A plan with two walls selected, as the user leaves it before «Создать задачу».</summary>
    private static UIDocument SelectTwoWalls(out Wall first, out Wall second)
    {
        var document = new Application("2025").NewProjectDocument("");
        var level = document.Add(new Level { Name = "Этаж 1" });
        document.ActiveView = document.Add(new View { Name = "План 1 этажа", ViewType = ViewType.FloorPlan, GenLevel = level });
        first = document.Add(new Wall());
        second = document.Add(new Wall());
        var uiDocument = new UIDocument(document);
        // Both walls are selected on the active floor plan. BuildSourceData reads that selection
        // and view, and the task later reports them.
        uiDocument.Selection.SetElementIds(new[] { first.Id, second.Id });
        return uiDocument;
    }

    private static TaskCreateRequest Request(UIDocument uiDocument, string title = "Проверить стены") => new TaskCreateRequest
    {
        Title = title,
        Project = "Жилой дом",
        Section = "АР",
        TaskType = "Задача из Revit",
        Status = TaskSubmissionService.NewStatus,
        SourceData = CreateTaskCommand.BuildSourceData(uiDocument, "Жилой дом", "ЖД-1", new TaskCreatePreferences { AnyDesk = "123 456" })
    };

    [Fact]
    public void Task_with_the_model_context_and_a_snapshot_comes_back_as_my_task()
    {
        var uiDocument = SelectTwoWalls(out var first, out var second);
        var service = new TaskSubmissionService();
        var catalog = service.GetCatalog();
        // Each catalog project is shown as code — name.
        Assert.Equal(new[] { "ЖД-1 — Жилой дом" }, catalog.Projects.Select(p => p.DisplayName));

        var created = service.CreateTask(Request(uiDocument))!;
        var snapshot = CreateTaskCommand.ExportSnapshot(uiDocument.Document);
        // The PNG exported from the active view is uploaded to the new task and comes back named
        // after the view and marked as an image.
        var attachment = service.UploadAttachment(created.Id, snapshot);

        var task = Assert.Single(service.ListMyTasks());
        Assert.Equal(created.Id, task.Id);
        Assert.True(task.IsFromPlugin);
        // Element ids and unique ids come back in selection order, from the source data sent with
        // the task.
        Assert.Equal(new[] { first.Id.Value, second.Id.Value }, task.RevitElementIds);
        Assert.Equal(new[] { first.UniqueId, second.UniqueId }, task.RevitUniqueIds);
        Assert.Equal("План 1 этажа", task.RelatedViewName);
        Assert.Equal("ЖД-1 — Жилой дом", task.ProjectHeading);
        Assert.Equal("Раздел: АР · Этаж 1", task.SectionLevelLine);
        Assert.Equal("2025", RevitYear.FromSourceData(task.SourceData));
        Assert.Equal("Новая", task.Status);
        Assert.Equal("Снимок — План 1 этажа.png", attachment.DisplayName);
        Assert.True(attachment.IsImage);
        // Downloading returns exactly the bytes of the exported file.
        Assert.Equal(File.ReadAllBytes(snapshot), service.DownloadAttachment(attachment.Id));
    }

    [Fact]
    public void Comments_files_and_return_to_rework_make_up_the_tasks_feed()
    {
        var service = new TaskSubmissionService();
        var id = service.CreateTask(Request(SelectTwoWalls(out _, out _)))!.Id;
        service.AddComment(id, "Стены перенесены");
        var file = Path.Combine(_dir, "замечания.txt");
        File.WriteAllText(file, "две стены");
        service.UploadAttachment(id, file);

        // Rework posts the reason as a comment and changes the status. History records one status
        // change from Новая to На доработке by the signed-in user.
        var task = service.ReturnToRework(id, "Стены не на оси");

        Assert.Equal(TaskSubmissionService.ReworkStatus, task.Status);
        Assert.Equal(TaskSubmissionService.ReworkStatus, service.GetTask(id).Status);
        var comments = service.ListComments(id);
        Assert.Equal(new[] { "Стены перенесены", "Стены не на оси" }, comments.Select(c => c.Text));
        // Every comment's author equals the label of the user who is signed in.
        Assert.All(comments, c => Assert.Equal(service.CurrentUserLabel, c.Author));
        var change = Assert.Single(service.ListHistory(id), h => h.IsStatusChange);
        Assert.Equal(("Новая", "На доработке", "Иванов И."), (change.OldValue, change.NewValue, change.UserName));
        var attachment = Assert.Single(service.ListAttachments(id));
        Assert.False(attachment.IsImage);
        // A text file is not an image, and its content round-trips as UTF-8 bytes.
        Assert.Equal("две стены"u8.ToArray(), service.DownloadAttachment(attachment.Id));
    }

    [Fact]
    public void Missing_or_unknown_token_asks_to_sign_in_again_and_refusals_keep_the_servers_words()
    {
        var service = new TaskSubmissionService();
        var id = service.CreateTask(Request(SelectTwoWalls(out _, out _)))!.Id;
        // The server rejects a blank comment. ApiErrorText passes the server's message through
        // unchanged and does not read it as a lost session.
        var refused = Assert.Throws<TaskApiException>(() => service.AddComment(id, " "));
        Assert.Equal("Пустой комментарий.", ApiErrorText.From(refused));
        Assert.False(ApiErrorText.IsSessionExpired(refused));

        // Another user sees no task of Иванов's as theirs.
        SignIn("token-petrov", "Петров П.");
        // ListMyTasks returns only the signed-in user's tasks, so Петров's list is empty.
        Assert.Empty(service.ListMyTasks());

        // A missing token and a token absent from the catalog both lead to the sign-in-again
        // message.
        foreach (var token in new[] { null, "expired" })
        {
            SignIn(token, null);
            // Run on a worker thread and waited on, the failure arrives wrapped in
            // AggregateException. ApiErrorText still finds the session error inside it.
            var ex = Assert.Throws<AggregateException>(() => Task.Run(() => service.ListMyTasks()).Wait());
            Assert.True(ApiErrorText.IsSessionExpired(ex));
            Assert.StartsWith("Сессия истекла или вход не выполнен", ApiErrorText.From(ex));
        }
    }

    [Fact]
    public void Without_a_connection_a_new_task_waits_in_pending_tasks_and_follows_the_next_one_and_a_refused_one_leaves_the_queue()
    {
        var pending = Path.Combine(PluginPaths.UserDataDirectory, "pending-tasks.json");
        var service = new TaskSubmissionService();
        // Points the account at a fresh port with no server, so every request fails to connect.
        SignIn("token-ivanov", "Иванов И.", "http://127.0.0.1:" + TestServers.FreePort());

        var ex = Assert.ThrowsAny<Exception>(() => service.ListMyTasks());
        // A connection failure maps to the no-connection text, not to the raw exception.
        Assert.Equal("Нет связи с сервером задач. Проверьте подключение к сети.", ApiErrorText.From(ex));
        var walls = SelectTwoWalls(out _, out _);
        // The server will refuse the untitled one.
        Assert.Null(service.CreateTask(Request(walls, "")));
        // Offline, CreateTask returns null and the request is stored in pending-tasks.json.
        Assert.Null(service.CreateTask(Request(walls, "Ждёт связи")));
        Assert.Contains("Ждёт связи", File.ReadAllText(pending));

        SignIn("token-ivanov", "Иванов И.");
        // Once connected, creating a task also drains the queue. The new task is sent first and
        // the queued one after it. The untitled request, refused by the server, is dropped, so the
        // pending file is deleted and only two titles come back.
        Assert.NotNull(service.CreateTask(Request(walls, "Следующая")));
        Assert.False(File.Exists(pending));
        Assert.Equal(new[] { "Следующая", "Ждёт связи" }, service.ListMyTasks().Select(t => t.Title));
    }
}

// Stand-in for the BIM task server of the account, written from the add-in's client (008
// Services/TaskSubmissionService). Tasks, comments, attachments (their bytes) and history are kept in
// memory for the run, each kind numbered from 1 in order. The user is the one whom the bearer token
// names in the start file's "users"; a request with no token, or with one it doesn't know, gets 401.
// Errors are {"error", "message"}.
// GET  /api/tasks/catalog                 -> {projects, sections} of the start file
// GET  /api/tasks/my                      -> the tasks the user created or is assignee or reviewer of
// POST /api/tasks {title, ..., client_request_id} -> 201 the task (200 the same one for a client_request_id seen before)
// GET  /api/tasks/{id}                    -> the task
// GET  /api/tasks/{id}/comments|attachments|history
// POST /api/tasks/{id}/comments {text, comment_type}
// POST /api/tasks/{id}/attachments?name=<file name>, the file's bytes as the body
// POST /api/tasks/{id}/status {status, block_reason} -> the task; the change goes into its history
// GET  /api/tasks/attachments/{id}        -> the file's bytes
// Start: dotnet run --project stubs/TaskServer -- --urls http://127.0.0.1:PORT <catalog.json>
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TaskServer.StandIn;

public sealed class TaskServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JsonObject _catalog;
    private readonly Dictionary<string, string> _users = new();
    private readonly List<JsonObject> _tasks = new(), _comments = new(), _history = new();
    private readonly Dictionary<int, byte[]> _files = new();
    private readonly List<JsonObject> _attachments = new();

    /// <summary>catalogPath: {"projects": [...], "sections": [...], "users": {"token": "name"}}.</summary>
    public TaskServerStandIn(string url, string catalogPath)
    {
        _catalog = JsonNode.Parse(File.ReadAllText(catalogPath))!.AsObject();
        foreach (var (token, name) in _catalog["users"]?.AsObject() ?? new JsonObject())
            _users[token] = name!.GetValue<string>();
        _listener.Prefixes.Add(url.TrimEnd('/') + "/");
        _listener.Start();
        _ = Task.Run(() => LoopbackServer.ServeAsync(_listener, Answer));
    }

    public static int Main(string[] args)
    {
        if (args.Length != 3 || args[0] != "--urls")
        {
            Console.Error.WriteLine("usage: --urls http://127.0.0.1:PORT <catalog.json>");
            return 2;
        }

        using var server = new TaskServerStandIn(args[1], args[2]);
        Console.WriteLine($"Task server stand-in on {args[1]}: {server._users.Count} user(s), catalog {args[2]}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Dispose() => _listener.Close();

    private (int Status, byte[] Body, string Type) Answer(HttpListenerRequest request)
    {
        var auth = request.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !_users.TryGetValue(auth[7..], out var user))
            return Refuse(401, "unauthorized", auth.Length == 0 ? "Вход не выполнен." : "Сессия недействительна или истекла.");

        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var route = Regex.Match(path, @"^/api/tasks(?:/(\d+))?(?:/(\w+))?$");
        var file = Regex.Match(path, @"^/api/tasks/attachments/(\d+)$");
        var get = request.HttpMethod == "GET";
        if (file.Success && get)
            return _files.TryGetValue(int.Parse(file.Groups[1].Value), out var bytes)
                ? (200, bytes, _attachments.First(a => (int)a["id"]! == int.Parse(file.Groups[1].Value))["content_type"]!.GetValue<string>())
                : Refuse(404, "not_found", "Вложение не найдено.");
        if (!route.Success) return NotFound(request, path);

        var id = route.Groups[1].Success ? int.Parse(route.Groups[1].Value) : 0;
        var part = route.Groups[2].Value;
        if (id == 0)
        {
            return (request.HttpMethod, part) switch
            {
                ("GET", "catalog") => LoopbackServer.Json(200, new JsonObject { ["projects"] = _catalog["projects"]?.DeepClone() ?? new JsonArray(), ["sections"] = _catalog["sections"]?.DeepClone() ?? new JsonArray() }),
                ("GET", "my") => LoopbackServer.Json(200, new JsonArray(_tasks.Where(t => new[] { "creator_name", "assignee", "reviewer" }.Any(k => Text(t, k) == user)).Select(t => (JsonNode)t.DeepClone()).ToArray())),
                ("POST", "") => Create(request, user),
                _ => NotFound(request, path)
            };
        }

        var task = _tasks.FirstOrDefault(t => (int)t["id"]! == id);
        if (task == null) return Refuse(404, "not_found", "Задача #" + id + " не найдена.");
        switch (request.HttpMethod, part)
        {
            case ("GET", ""):
                return LoopbackServer.Json(200, task);
            case ("GET", "comments"):
                return List(_comments, id);
            case ("GET", "attachments"):
                return List(_attachments, id);
            case ("GET", "history"):
                return List(_history, id);
            case ("POST", "comments"):
                var comment = Body(request);
                if (string.IsNullOrWhiteSpace(Text(comment, "text"))) return Refuse(400, "invalid_request", "Пустой комментарий.");
                var type = Text(comment, "comment_type");
                return LoopbackServer.Json(201, Add(_comments, task, new JsonObject
                {
                    ["author"] = user,
                    ["comment_type"] = string.IsNullOrWhiteSpace(type) ? "Комментарий" : type,
                    ["text"] = Text(comment, "text")
                }));
            case ("POST", "attachments"):
                var name = request.QueryString["name"];
                if (string.IsNullOrWhiteSpace(name)) return Refuse(400, "invalid_request", "Не указано имя файла (name).");
                using (var body = new MemoryStream())
                {
                    request.InputStream.CopyTo(body);
                    var contentType = request.ContentType ?? "application/octet-stream";
                    var item = Add(_attachments, task, new JsonObject
                    {
                        ["title"] = name,
                        ["attachment_type"] = contentType.StartsWith("image/") ? "Изображение" : "Файл",
                        ["original_name"] = name,
                        ["content_type"] = contentType,
                        ["file_size"] = body.Length
                    });
                    _files[(int)item["id"]!] = body.ToArray();
                    return LoopbackServer.Json(201, item);
                }
            case ("POST", "status"):
                var change = Body(request);
                var status = Text(change, "status");
                if (string.IsNullOrWhiteSpace(status)) return Refuse(400, "invalid_request", "Не указан статус.");
                Record(task, user, "Смена статуса", "Статус", Text(task, "status"), status);
                task["status"] = status;
                task["block_reason"] = Text(change, "block_reason");
                return LoopbackServer.Json(200, task);
            default:
                return NotFound(request, path);
        }
    }

    private (int, byte[], string) Create(HttpListenerRequest request, string user)
    {
        var task = Body(request);
        if (string.IsNullOrWhiteSpace(Text(task, "title"))) return Refuse(400, "invalid_request", "Не указано название задачи.");
        var clientId = Text(task, "client_request_id");
        var known = _tasks.FirstOrDefault(t => clientId.Length > 0 && Text(t, "client_request_id") == clientId && Text(t, "creator_name") == user);
        if (known != null) return LoopbackServer.Json(200, known);

        if (string.IsNullOrWhiteSpace(Text(task, "status"))) task["status"] = "Новая";
        task["creator_name"] = user;
        task["id"] = _tasks.Count + 1;
        task["created_at"] = Now();
        _tasks.Add(task);
        Record(task, user, "Создание", "", "", Text(task, "status"));
        return LoopbackServer.Json(201, task);
    }

    /// <summary>Numbers the item within its kind, ties it to the task and marks the task as updated.</summary>
    private static JsonObject Add(List<JsonObject> items, JsonObject task, JsonObject item)
    {
        item["id"] = items.Count + 1;
        item["task_id"] = (int)task["id"]!;
        item["created_at"] = Now();
        task["updated_at"] = Now();
        items.Add(item);
        return item;
    }

    private void Record(JsonObject task, string user, string action, string field, string oldValue, string newValue) =>
        Add(_history, task, new JsonObject { ["user_name"] = user, ["action"] = action, ["field_name"] = field, ["old_value"] = oldValue, ["new_value"] = newValue });

    private static (int, byte[], string) List(List<JsonObject> items, int taskId) =>
        LoopbackServer.Json(200, new JsonArray(items.Where(i => (int)i["task_id"]! == taskId).Select(i => (JsonNode)i.DeepClone()).ToArray()));

    private static JsonObject Body(HttpListenerRequest request)
    {
        try { return JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd()) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    private static string Text(JsonObject json, string name) =>
        json[name] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    private static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");

    private static (int, byte[], string) Refuse(int status, string error, string message) =>
        LoopbackServer.Json(status, new JsonObject { ["error"] = error, ["message"] = message });

    private static (int, byte[], string) NotFound(HttpListenerRequest request, string path) =>
        Refuse(404, "not_found", "Нет такого запроса: " + request.HttpMethod + " " + path);
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// The BIM task server of the account: the tasks the user sent from Revit, their comments,
    /// attachments and history. The server's address and the session token are those
    /// <see cref="ActivationService"/> keeps in account.json. A task that finds no connection waits
    /// in pending-tasks.json and goes out, under its client_request_id, after the next one.
    /// </summary>
    internal sealed class TaskSubmissionService
    {
        public const string NewStatus = "Новая";
        public const string ReworkStatus = "На доработке";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private static string PendingPath => Path.Combine(PluginPaths.UserDataDirectory, "pending-tasks.json");

        /// <summary>The signed-in user, as the server names the authors of tasks and comments.</summary>
        public string CurrentUserLabel => ActivationService.LoadSettings().User ?? "";

        public TaskCatalogResponse GetCatalog() => Get<TaskCatalogResponse>("api/tasks/catalog");

        public List<TaskStatusItem> ListMyTasks() => Get<List<TaskStatusItem>>("api/tasks/my");

        public TaskStatusItem GetTask(int taskId) => Get<TaskStatusItem>("api/tasks/" + taskId);

        public List<TaskCommentItem> ListComments(int taskId) => Get<List<TaskCommentItem>>("api/tasks/" + taskId + "/comments");

        public List<TaskAttachmentItem> ListAttachments(int taskId) => Get<List<TaskAttachmentItem>>("api/tasks/" + taskId + "/attachments");

        public List<TaskHistoryItem> ListHistory(int taskId) => Get<List<TaskHistoryItem>>("api/tasks/" + taskId + "/history");

        public TaskCommentItem AddComment(int taskId, string text) =>
            Post<TaskCommentItem>("api/tasks/" + taskId + "/comments", new TaskCommentCreateRequest { Text = text });

        public TaskAttachmentItem UploadAttachment(int taskId, string path)
        {
            var name = Path.GetFileName(path);
            var content = new ByteArrayContent(File.ReadAllBytes(path));
            content.Headers.ContentType = new MediaTypeHeaderValue(MediaType(name));
            return Read<TaskAttachmentItem>(Send(HttpMethod.Post, "api/tasks/" + taskId + "/attachments?name=" + Uri.EscapeDataString(name), content));
        }

        public byte[] DownloadAttachment(int attachmentId) => Send(HttpMethod.Get, "api/tasks/attachments/" + attachmentId, null);

        /// <summary>Back to «На доработке»; the reason goes with the status and stays in the task's feed as a status comment.</summary>
        public TaskStatusItem ReturnToRework(int taskId, string reason)
        {
            var task = Post<TaskStatusItem>("api/tasks/" + taskId + "/status", new TaskStatusUpdateRequest { Status = ReworkStatus, BlockReason = reason });
            Post<TaskCommentItem>("api/tasks/" + taskId + "/comments", new TaskCommentCreateRequest { Text = reason, CommentType = "Смена статуса" });
            return task;
        }

        /// <summary>
        /// Sends a new task; null when there is no connection, and the task then waits in
        /// pending-tasks.json. Once the server has taken one, the waiting ones follow (the server keeps
        /// one task per client_request_id, so a task sent twice stays one); one the server refuses
        /// leaves the queue, as it would be refused again.
        /// </summary>
        public TaskStatusItem? CreateTask(TaskCreateRequest request)
        {
            if (string.IsNullOrEmpty(request.ClientRequestId)) request.ClientRequestId = Guid.NewGuid().ToString("N");
            TaskStatusItem created;
            try
            {
                created = Post<TaskStatusItem>("api/tasks", request);
            }
            catch (Exception ex) when (IsNoConnection(ex))
            {
                var pending = LoadPending();
                pending.Add(request);
                SavePending(pending);
                return null;
            }

            var left = new List<TaskCreateRequest>();
            foreach (var pending in LoadPending())
            {
                try { Post<TaskStatusItem>("api/tasks", pending); }
                catch (Exception ex) when (IsNoConnection(ex)) { left.Add(pending); }
                catch (TaskApiException) { }
            }
            SavePending(left);
            return created;
        }

        private static bool IsNoConnection(Exception ex) => ex is HttpRequestException || ex is TaskCanceledException;

        private static List<TaskCreateRequest> LoadPending() =>
            File.Exists(PendingPath) ? ActivationService.Read<List<TaskCreateRequest>>(File.ReadAllText(PendingPath)) ?? new List<TaskCreateRequest>() : new List<TaskCreateRequest>();

        private static void SavePending(List<TaskCreateRequest> pending)
        {
            if (pending.Count == 0)
            {
                File.Delete(PendingPath);
                return;
            }
            Directory.CreateDirectory(PluginPaths.UserDataDirectory);
            File.WriteAllText(PendingPath, ActivationService.Write(pending));
        }

        private static T Get<T>(string path) where T : class => Read<T>(Send(HttpMethod.Get, path, null));

        private static T Post<T>(string path, object body) where T : class =>
            Read<T>(Send(HttpMethod.Post, path, new StringContent(ActivationService.Write(body), Encoding.UTF8, "application/json")));

        private static T Read<T>(byte[] body) where T : class =>
            ActivationService.Read<T>(Encoding.UTF8.GetString(body)) ?? throw new TaskApiException(200, "Ответ сервера задач не разобран.");

        private static byte[] Send(HttpMethod method, string path, HttpContent? content)
        {
            var server = ActivationService.ServerUri()
                ?? throw new InvalidOperationException("Адрес сервера не задан: укажите serverUrl в " + ActivationService.SettingsPath + ".");
            var settings = ActivationService.LoadSettings();

            using var request = new HttpRequestMessage(method, new Uri(server, path)) { Content = content };
            if (!string.IsNullOrEmpty(settings.Token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Token);
            using var response = Http.Send(request);
            using var body = new MemoryStream();
            response.Content.ReadAsStream().CopyTo(body);
            if (response.IsSuccessStatusCode) return body.ToArray();

            throw new TaskApiException((int)response.StatusCode, ActivationService.ServerWords(Encoding.UTF8.GetString(body.ToArray()))
                ?? "Сервер задач отказал: " + (int)response.StatusCode + " " + response.ReasonPhrase);
        }

        private static string MediaType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            _ => "application/octet-stream"
        };
    }

    /// <summary>The task server refused a call; StatusCode is its HTTP status.</summary>
    internal sealed class TaskApiException : Exception
    {
        public TaskApiException(int statusCode, string message) : base(message) { StatusCode = statusCode; }

        public int StatusCode { get; }
    }
}

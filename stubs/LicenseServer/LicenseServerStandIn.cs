// Stand-in for the account / licence server, written from the add-in's client (008
// Services/ActivationService). It grants nothing: every sign-in, trial, device login and licence
// status request is refused with the error JSON the client reads ({"error", "message"}).
// POST /api/auth/login {email, password, startTrial}  -> 403, sign-in or trial refused
// POST /api/device/start {client, deviceName, ...}     -> 200 {deviceCode, userCode, verificationUrl, interval}
// POST /api/device/poll {deviceCode}                   -> 400 access_denied (expired_token for an unknown code)
// GET  /api/license (Authorization: Bearer <token>)    -> 401, no licence for any token
// Start: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:PORT
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace LicenseServer.StandIn;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _url;
    private readonly ConcurrentDictionary<string, string> _deviceCodes = new();

    public LicenseServerStandIn(string url)
    {
        _url = url.TrimEnd('/');
        _listener.Prefixes.Add(_url + "/");
        _listener.Start();
        _ = Task.Run(() => LoopbackServer.ServeAsync(_listener, request => { var (status, body) = Answer(request); return LoopbackServer.Json(status, body); }));
    }

    public static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "--urls")
        {
            Console.Error.WriteLine("usage: --urls http://127.0.0.1:PORT");
            return 2;
        }

        using var server = new LicenseServerStandIn(args[1]);
        Console.WriteLine($"Licence server stand-in on {args[1]}: refuses every sign-in, trial, device login and licence");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Dispose() => _listener.Close();

    private (int Status, object Body) Answer(HttpListenerRequest request)
    {
        var path = request.RawUrl!.Split('?')[0];
        var post = request.HttpMethod == "POST";
        JsonElement json = default;
        if (post)
        {
            try { json = JsonDocument.Parse(new StreamReader(request.InputStream).ReadToEnd()).RootElement; }
            catch (JsonException) { return Refuse(400, "invalid_request", "Запрос не разобран: ожидается JSON."); }
        }

        switch (post ? path : request.HttpMethod + " " + path)
        {
            case "/api/auth/login":
                var email = Text(json, "email");
                return json.TryGetProperty("startTrial", out var trial) && trial.ValueKind == JsonValueKind.True
                    ? Refuse(403, "trial_refused", $"Пробный период для {email} не предоставлен: сервер лицензий (стенд) не выдаёт лицензий.")
                    : Refuse(403, "access_denied", $"Вход для {email} отклонён: сервер лицензий (стенд) не выдаёт лицензий.");
            case "/api/device/start":
                // A code only starts a login; the login itself is always denied at the poll.
                var deviceCode = Guid.NewGuid().ToString("N");
                var userCode = deviceCode[..4].ToUpperInvariant() + "-" + deviceCode[4..8].ToUpperInvariant();
                _deviceCodes[deviceCode] = Text(json, "deviceName");
                return (200, new { deviceCode, userCode, verificationUrl = _url + "/device?code=" + userCode, interval = 1 });
            case "/api/device/poll":
                return _deviceCodes.TryRemove(Text(json, "deviceCode"), out var device)
                    ? Refuse(400, "access_denied", $"Вход с устройства {device} отклонён: сервер лицензий (стенд) не выдаёт лицензий.")
                    : Refuse(400, "expired_token", "Код входа неизвестен или истёк.");
            case "GET /api/license":
                return string.IsNullOrEmpty(request.Headers["Authorization"])
                    ? Refuse(401, "unauthorized", "Вход не выполнен.")
                    : Refuse(401, "invalid_token", "Лицензия не подтверждена: сервер лицензий (стенд) не выдаёт лицензий.");
            default:
                return Refuse(404, "not_found", "Нет такого запроса: " + request.HttpMethod + " " + path);
        }
    }

    private static (int, object) Refuse(int status, string error, string message) => (status, new { error, message });

    private static string Text(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : "";
}

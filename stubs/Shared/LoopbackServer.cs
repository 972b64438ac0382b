// The request loop the server stand-ins share (compiled into each): every request of the listener
// is answered by the stand-in's own answer, logged, and a fault becomes 500.
using System.Net;
using System.Text.Json;

internal static class LoopbackServer
{
    public static async Task ServeAsync(HttpListener listener, Func<HttpListenerRequest, (int Status, byte[] Body, string ContentType)> answer)
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }

            var response = context.Response;
            try
            {
                var (status, body, contentType) = answer(context.Request);
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.RawUrl} -> {status}");
                response.StatusCode = status;
                response.ContentType = contentType;
                await response.OutputStream.WriteAsync(body);
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                Console.Error.WriteLine(ex);
            }
            finally { response.Close(); }
        }
    }

    public static (int, byte[], string) Json(int status, object body) =>
        (status, JsonSerializer.SerializeToUtf8Bytes(body), "application/json; charset=utf-8");
}

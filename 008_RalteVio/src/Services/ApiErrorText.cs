using System;
using System.Net.Http;

namespace RalteVio.Services
{
    /// <summary>The user's text of a failed call to the task server, and whether it means signing in again.</summary>
    internal static class ApiErrorText
    {
        public static string From(Exception ex)
        {
            var error = Unwrap(ex);
            if (IsSessionExpired(error))
                return "Сессия истекла или вход не выполнен: войдите в учётную запись снова.";
            return error switch
            {
                TimeoutException or TaskCanceledException => "Сервер задач не ответил вовремя. Повторите попытку позже.",
                HttpRequestException => "Нет связи с сервером задач. Проверьте подключение к сети.",
                _ => error.Message
            };
        }

        public static bool IsSessionExpired(Exception ex) => Unwrap(ex) is TaskApiException { StatusCode: 401 };

        /// <summary>Calls waited on through a Task arrive wrapped.</summary>
        private static Exception Unwrap(Exception ex)
        {
            while (ex is AggregateException { InnerException: not null })
                ex = ex.InnerException!;
            return ex;
        }
    }
}

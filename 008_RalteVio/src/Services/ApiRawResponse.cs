/*
 * Holds an HTTP response's status code, reason phrase and body, treating any 2xx status as
 * success.
 */
namespace RalteVio.Services
{
    internal sealed class ApiRawResponse
    {
        public int StatusCode { get; set; }
        public string Reason { get; set; }
        public string Body { get; set; }

        public bool IsSuccess
        {
            get { return StatusCode >= 200 && StatusCode < 300; }
        }
    }
}

/*
 * Holds the outcome of an activation attempt. Values are set only through the two factories: Ok
 * marks success with a message and expiry date, and Fail carries only a message.
 */
using System;

namespace RalteVio.Services
{
    public class ActivationResult
    {
        public bool Success { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// Stays null on failed results, because Fail never assigns it.
        /// </summary>
        public DateTime? ExpiresOn { get; private set; }

        public static ActivationResult Ok(string message, DateTime expiresOn)
        {
            return new ActivationResult
            {
                Success = true,
                Message = message,
                ExpiresOn = expiresOn
            };
        }

        public static ActivationResult Fail(string message)
        {
            return new ActivationResult
            {
                Success = false,
                Message = message
            };
        }
    }
}

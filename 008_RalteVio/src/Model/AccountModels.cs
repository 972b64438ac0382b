/*
 * Data contracts for an account service's JSON traffic. AccountAuthRequest is the outgoing body.
 * AccountApiResponse (with its nested AccountUser) and ApiErrorResponse define the keys that can
 * be read back. The DataMember Name strings, not the C# property names, fix the wire keys, so a
 * property can be renamed freely but editing a Name changes the JSON.
 */
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    internal sealed class AccountAuthRequest
    {
        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// EmitDefaultValue = false drops displayName from the output when it is null, so the body
        /// carries no key rather than a null value; Language behaves the same way.
        /// </summary>
        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName { get; set; }

        [DataMember(Name = "language", EmitDefaultValue = false)]
        public string Language { get; set; }

        /// <summary>
        /// No EmitDefaultValue setting here, so false is still written as startTrial: false.
        /// </summary>
        [DataMember(Name = "startTrial")]
        public bool StartTrial { get; set; }
    }

    [DataContract]
    internal sealed class AccountUser
    {
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }
    }

    [DataContract]
    internal sealed class AccountApiResponse
    {
        [DataMember(Name = "token")]
        public string Token { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "user")]
        public AccountUser User { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Any of the three keys absent from the input leaves its property null after deserialization.
    /// </summary>
    [DataContract]
    internal sealed class ApiErrorResponse
    {
        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "detail")]
        public string Detail { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}

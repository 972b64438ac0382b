/*
 * Stores three contact strings, each serialized under its property name and starting empty rather
 * than null.
 */
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    public sealed class TaskCreatePreferences
    {
        [DataMember] public string AnyDesk { get; set; } = "";
        [DataMember] public string Discord { get; set; } = "";
        [DataMember] public string WhatsApp { get; set; } = "";
    }
}

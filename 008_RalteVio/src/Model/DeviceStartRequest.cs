/*
 * Request body with the keys client, deviceName and pluginVersion; all three are written even when
 * null.
 */
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    internal sealed class DeviceStartRequest
    {
        [DataMember(Name = "client")]
        public string Client { get; set; }

        [DataMember(Name = "deviceName")]
        public string DeviceName { get; set; }

        [DataMember(Name = "pluginVersion")]
        public string PluginVersion { get; set; }
    }
}

/*
 * Holds catalog lists of projects and section names read under the keys "projects" and "sections".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    internal sealed class TaskCatalogResponse
    {
        /// <summary>
        /// Initializers give a new instance empty lists; a serializer that bypasses constructors
        /// can still leave them null when a key is absent.
        /// </summary>
        [DataMember(Name = "projects")]
        public List<TaskProjectOption> Projects { get; set; }
            = new List<TaskProjectOption>();

        [DataMember(Name = "sections")]
        public List<string> Sections { get; set; } = new List<string>();
    }
}

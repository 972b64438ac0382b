/*
 * Describes one project choice with its code, name, software and version strings, its own section
 * list, and a display name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    internal sealed class TaskProjectOption
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "software_complex")]
        public string SoftwareComplex { get; set; }

        [DataMember(Name = "revit_version")]
        public string RevitVersion { get; set; }

        /// <summary>Как показывать в списке: «код — название».</summary>
        public string DisplayName
        {
            get
            {
                // Blank Code shows Name alone; example: Code "A1" and Name "Tower" give "A1 —
                // Tower", while a null Name with a code gives "A1 — " because concatenation treats
                // null as empty.
                return string.IsNullOrWhiteSpace(Code)
                    ? Name
                    : Code + " — " + Name;
            }
        }

        [DataMember(Name = "sections")]
        public List<string> Sections { get; set; } = new List<string>();
    }
}

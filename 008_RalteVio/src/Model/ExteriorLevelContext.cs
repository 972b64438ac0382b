/*
 * Groups, for one level, its id and name, the plan grid built for it, and the wall candidates
 * found on that level.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace RalteVio.Model
{
    internal class ExteriorLevelContext
    {
        public ElementId LevelId { get; set; }
        public string LevelName { get; set; }
        public ExteriorGrid Grid { get; set; }
        public List<ExteriorWallCandidate> Walls { get; } = new List<ExteriorWallCandidate>();
    }
}

/*
 * Plain data holders for floor footprints: a Footprint groups the boundary segments found on one
 * level. Each FootprintSegment tracks which wall keys have been matched to it. FootprintWallMatch
 * records one linked wall's overlap with those segments and why it was detected.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalteVio.Services
{
    public class Footprint
    {
        public string LevelName { get; set; }
        public List<FootprintSegment> Segments { get; } = new List<FootprintSegment>();
    }

    public class FootprintSegment
    {
        public int Id { get; set; }
        public string LevelName { get; set; }
        public Curve Curve { get; set; }
        public double LengthFeet { get; set; }
        public string SourceFloorKey { get; set; }
        /// <summary>
        /// Keys compare case-insensitively, so "W1" and "w1" count as one wall.
        /// </summary>
        public HashSet<string> MatchedWallKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public double MatchedLengthFeet { get; private set; }

        /// <summary>
        /// Blank keys are ignored entirely, leaving both the key set and the matched length
        /// unchanged.
        /// </summary>
        public void MarkMatched(string wallKey, double lengthFeet)
        {
            if (string.IsNullOrWhiteSpace(wallKey))
            {
                return;
            }
            MatchedWallKeys.Add(wallKey);
            // Keeps the largest single match, not a sum: marking 3.0 ft then 2.0 ft leaves 3.0.
            MatchedLengthFeet = Math.Max(MatchedLengthFeet, lengthFeet);
        }
    }

    public class FootprintWallMatch
    {
        public string LinkedWallKey { get; set; }
        public string LinkName { get; set; }
        public string LinkedWallUniqueId { get; set; }
        public string LinkedWallTypeName { get; set; }
        public string NormalizedLevelName { get; set; }
        public double OverlapLengthFeet { get; set; }
        public string MatchedFootprintSegmentIds { get; set; }
        public string DetectionReason { get; set; }
    }
}

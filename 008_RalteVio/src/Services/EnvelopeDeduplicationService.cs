/*
 * Collapses repeated envelope elements before they are used further. Deduplicate splits the input
 * by construction code. Outer-wall pieces are merged into one row per wall per room, window and
 * exterior-door rows are cut to one per opening, room and host, and every other code passes
 * through unchanged. The result lists walls, then windows, then doors, then the rest, so the input
 * order across categories is not kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalteVio.Model;

namespace RalteVio.Services
{
    public class EnvelopeDeduplicationService
    {
        public List<EnvelopeElementInfo> Deduplicate(List<EnvelopeElementInfo> items)
        {
            // A null input gives an empty list.
            var walls = MergeWallSegments((items ?? new List<EnvelopeElementInfo>())
                .Where(i => i.ConstructionCode == EnvelopeClassifier.OuterWallCode)
                .ToList());
            var windows = DeduplicateWindows((items ?? new List<EnvelopeElementInfo>())
                .Where(i => i.ConstructionCode == EnvelopeClassifier.WindowCode)
                .ToList());
            var doors = DeduplicateDoors((items ?? new List<EnvelopeElementInfo>())
                .Where(i => i.ConstructionCode == EnvelopeClassifier.ExteriorDoorCode)
                .ToList());
            var others = (items ?? new List<EnvelopeElementInfo>())
                .Where(i => i.ConstructionCode != EnvelopeClassifier.OuterWallCode &&
                            i.ConstructionCode != EnvelopeClassifier.WindowCode &&
                            i.ConstructionCode != EnvelopeClassifier.ExteriorDoorCode)
                .ToList();

            return walls.Concat(windows).Concat(doors).Concat(others).ToList();
        }

        public List<EnvelopeElementInfo> DeduplicateWalls(List<EnvelopeElementInfo> walls)
        {
            return MergeWallSegments(walls);
        }

        public List<EnvelopeElementInfo> DeduplicateWindows(List<EnvelopeElementInfo> windows)
        {
            return DeduplicateOpenings(windows);
        }

        public List<EnvelopeElementInfo> DeduplicateDoors(List<EnvelopeElementInfo> doors)
        {
            return DeduplicateOpenings(doors);
        }

        public List<EnvelopeElementInfo> MergeWallSegments(List<EnvelopeElementInfo> wallSegments)
        {
            // Segments merge only when room, element, code, orientation, level and loggia flag all
            // match. The first segment in each group is modified and returned. Example: widths 1.5
            // and 2.5 with a first-segment height of 3 give width 4.0 and area 12.0, and the other
            // segments' heights are ignored.
            return (wallSegments ?? new List<EnvelopeElementInfo>())
                .GroupBy(w => $"{RevitElementId.Int(w.RoomId)}|{RevitElementId.Int(w.ElementId)}|{w.ConstructionCode}|{w.Orientation}|{w.LevelName}|{w.IsFromLoggia}")
                .Select(g =>
                {
                    var first = g.First();
                    first.Width = Math.Round(g.Sum(x => x.Width), 2, MidpointRounding.AwayFromZero);
                    first.Area = Math.Round(first.Width * first.Height, 2, MidpointRounding.AwayFromZero);
                    return first;
                })
                .ToList();
        }

        private static List<EnvelopeElementInfo> DeduplicateOpenings(List<EnvelopeElementInfo> openings)
        {
            // The same opening reached from two rooms or through two hosts stays as separate rows.
            // Within one key the first row wins, and UniqueId is compared ignoring case.
            return (openings ?? new List<EnvelopeElementInfo>())
                .GroupBy(o => $"{o.UniqueId}|{RevitElementId.Int(o.RoomId)}|{RevitElementId.Int(o.HostElementId)}", StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }
    }
}

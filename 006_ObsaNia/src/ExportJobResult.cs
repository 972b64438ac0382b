/*
 * Data contracts for what an export run hands back: the outcome with output paths, deleted element
 * count and stage timings, a progress record of the current stage with a time stamp, and a model
 * report of warnings, location values, parameter fill counts, the largest family and per-category
 * counts. No member has an initializer, so every list is null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Autodesk.Revit.DB;

namespace ObsaNia
{
    [DataContract]
    public sealed class ExportJobResult
    {
        [DataMember] public bool Success { get; set; }
        [DataMember] public string Error { get; set; }
        [DataMember] public string RvtPath { get; set; }
        [DataMember] public string NwcPath { get; set; }
        [DataMember] public List<string> LinkedRvtPaths { get; set; }

        [DataMember] public int DeletedElements { get; set; }
        [DataMember] public double TotalSeconds { get; set; }
        /// <summary>
        /// Timings is kept apart from TotalSeconds, and nothing here sums the stages, so the two
        /// need not agree.
        /// </summary>
        [DataMember] public List<StageTiming> Timings { get; set; }
    }

    [DataContract]
    public sealed class StageTiming
    {
        [DataMember] public string Stage { get; set; }
        [DataMember] public double Seconds { get; set; }
    }

    [DataContract]
    public sealed class ExportProgress
    {
        [DataMember] public string Stage { get; set; }
        [DataMember] public DateTime UpdatedAtUtc { get; set; }
    }

    [DataContract]
    public sealed class ModelReport
    {
        [DataMember] public int WarningCount { get; set; }
        [DataMember] public string ProjectLocation { get; set; }
        [DataMember] public double EastWest { get; set; }
        [DataMember] public double NorthSouth { get; set; }
        [DataMember] public double Elevation { get; set; }
        [DataMember] public double Angle { get; set; }
        [DataMember] public long ParameterTotal { get; set; }
        [DataMember] public long ParameterFilled { get; set; }
        [DataMember] public long MaxFamilySize { get; set; }
        [DataMember] public string MaxFamilyName { get; set; }

        /// <summary>
        /// Counts are a list of category and number pairs rather than a map, so nothing here stops
        /// the same category from appearing twice.
        /// </summary>
        [DataMember] public List<CategoryCount> CategoryCounts { get; set; }
    }

    [DataContract]
    public sealed class CategoryCount
    {
        [DataMember] public string Category { get; set; }
        [DataMember] public int Count { get; set; }
    }
}

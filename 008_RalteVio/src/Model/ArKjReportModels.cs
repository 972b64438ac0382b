/*
 * Plain data classes used by the AR/KJ comparison. On the input side they describe models and the
 * 3D views chosen to check, along with the report settings. They also carry each issue found, rows
 * from a previous report used for carrying statuses over, and the run summary. None has logic
 * beyond ToString overrides, which make ArKjModelRef and ArKjAnalysisViewInfo print as their names
 * wherever they are turned into text.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalteVio.Model
{



    /// <summary>Модель (основная или связанная) для сравнения.</summary>
    public sealed class ArKjModelRef
    {
        /// <summary>
        /// Kept as an int, while view and element ids elsewhere in this file are long; IsHost
        /// separately marks the main model.
        /// </summary>
        public int LinkInstanceId { get; set; }

        public string DisplayName { get; set; }

        public bool IsHost { get; set; }

        public ArKjDisciplineRole Role { get; set; }

        public override string ToString() => DisplayName;
    }

    /// <summary>3D-вид для сравнения АР/КЖ (id хранится как long).</summary>
    public sealed class ArKjAnalysisViewInfo
    {
        public long ViewId { get; set; }

        public string ViewName { get; set; }

        public string LevelName { get; set; }

        public ArKjCheckKind Kind { get; set; }

        /// <summary>
        /// Starts true, so every listed view counts as selected until cleared.
        /// </summary>
        public bool IsSelected { get; set; } = true;

        public override string ToString() => ViewName;
    }

    /// <summary>Настройки генерации отчёта AR/KJ.</summary>
    public sealed class ArKjReportSettings
    {
        public string OutputFolder { get; set; }

        /// <summary>Полный путь к предыдущему Excel-отчёту для наследования статусов (опционально).</summary>
        public string PreviousReportPath { get; set; }

        public string HostTitle { get; set; }

        public string ArModelName { get; set; }

        public string KjModelName { get; set; }

        public string RevitVersion { get; set; }

        public string ProjectPath { get; set; }

        /// <summary>Допуск в мм (по умолчанию 10).</summary>
        public double ToleranceMm { get; set; } = 10.0;

        public bool ComparePrevious { get; set; }
    }

    /// <summary>Расхождение между моделями АР и КЖ.</summary>
    public sealed class ArKjIssue
    {
        public string IssueId { get; set; }

        /// <summary>
        /// The same field exists on ArKjPreviousIssue, which also carries the Comment, Status and
        /// ScreenshotFileName values an issue has.
        /// </summary>
        public string IssueSignature { get; set; }

        public string LevelName { get; set; }

        public long ViewId { get; set; }

        public string ViewName { get; set; }

        public string GridLocation { get; set; }

        public string CategoryName { get; set; }

        public string IssueType { get; set; }

        public string IssueSubType { get; set; }

        /// <summary>
        /// Nullable, so "no numeric deviation" is distinct from a deviation of 0; DeviationText is
        /// kept as a separate string.
        /// </summary>
        public double? DeviationMm { get; set; }

        public string DeviationText { get; set; }

        /// <summary>
        /// Either id may be null, so an issue can point at an element on one side only;
        /// ArKjPreviousIssue keeps only the UniqueId pair, not these numeric ids.
        /// </summary>
        public long? ArElementId { get; set; }

        public long? KjElementId { get; set; }

        public string ArUniqueId { get; set; }

        public string KjUniqueId { get; set; }

        /// <summary>
        /// X, Y, Z is one point and the Min/Max fields below a box, all held as plain doubles
        /// rather than Revit types.
        /// </summary>
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public double MinX { get; set; }

        public double MinY { get; set; }

        public double MinZ { get; set; }

        public double MaxX { get; set; }

        public double MaxY { get; set; }

        public double MaxZ { get; set; }

        public string ScreenshotPath { get; set; }

        public string ScreenshotFileName { get; set; }

        public string Comment { get; set; }

        public ArKjIssueStatus Status { get; set; }
    }

    /// <summary>Запись из предыдущей версии Excel (для статусов New/Fixed/NoFix/Updated).</summary>
    public sealed class ArKjPreviousIssue
    {
        public string IssueSignature { get; set; }

        public string Comment { get; set; }

        public ArKjIssueStatus Status { get; set; }

        public string ScreenshotFileName { get; set; }

        public string LevelName { get; set; }

        public string ViewName { get; set; }

        public string GridLocation { get; set; }

        public string CategoryName { get; set; }

        public string DeviationText { get; set; }

        public string ArUniqueId { get; set; }

        public string KjUniqueId { get; set; }
    }

    /// <summary>Итог выполнения Сравнение АР/КЖ.</summary>
    public sealed class ArKjReportResult
    {
        public string ExcelPath { get; set; }

        public string ScreenshotsFolder { get; set; }

        public List<string> CheckedViews { get; set; } = new List<string>();

        /// <summary>
        /// Set independently of NewCount, FixedCount and NoFixCount; nothing in this class keeps
        /// the totals consistent.
        /// </summary>
        public int IssueCount { get; set; }

        public int NewCount { get; set; }

        public int FixedCount { get; set; }

        public int NoFixCount { get; set; }

        public int CheckedElementCount { get; set; }

        public int SkippedElementCount { get; set; }

        /// <summary>
        /// Both lists start empty, so a new result never has null collections.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();

        public TimeSpan Elapsed { get; set; }
    }
}

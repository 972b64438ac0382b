/*
 * Collects the output of one exterior-envelope analysis: a row per classified element, diagnostic
 * messages, the report path, counts of written and missing parameters, and a check view id.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace RalteVio.Model
{
    public class ExteriorEnvelopeAnalysisResult
    {
        public List<ExteriorEnvelopeRow> Rows { get; } = new List<ExteriorEnvelopeRow>();
        public List<string> Diagnostics { get; } = new List<string>();
        public string ReportPath { get; set; }
        public int WrittenParameterCount { get; set; }
        public int MissingParameterCount { get; set; }
        /// <summary>
        /// Remains InvalidElementId unless a check view id is assigned.
        /// </summary>
        public ElementId CheckViewId { get; set; } = ElementId.InvalidElementId;
    }
}

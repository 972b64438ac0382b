/*
 * Holds every input for one exterior-envelope analysis: source and host documents with the link
 * instance and the transform between them, the levels to scan, which element kinds to include,
 * tolerances and sampling distances, and output switches with parameter names. Eight of the ten
 * flags default to true; only mullions and generic models default to false.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace RalteVio.Model
{
    public class ExteriorEnvelopeOptions
    {
        public Document SourceDocument { get; set; }
        public Document HostDocument { get; set; }
        public RevitLinkInstance SourceLink { get; set; }
        /// <summary>
        /// Identity by default, so source coordinates map unchanged when no link transform is
        /// assigned.
        /// </summary>
        public Transform SourceToHost { get; set; } = Transform.Identity;
        /// <summary>
        /// Get-only and created empty; callers add level ids rather than replace the list.
        /// </summary>
        public List<ElementId> LevelIds { get; } = new List<ElementId>();
        public bool IncludeWalls { get; set; } = true;
        public bool IncludeMullions { get; set; }
        public bool IncludeCurtainPanels { get; set; } = true;
        public bool IncludeWindows { get; set; } = true;
        public bool IncludeDoors { get; set; } = true;
        public bool IncludeGenericModels { get; set; }
        public bool UseRooms { get; set; } = true;
        public bool TreatInnerVoidsAsExterior { get; set; } = true;
        /// <summary>
        /// The three distances carry millimetre values by name (500, 600 and 1500 by default).
        /// </summary>
        public double WallPackageToleranceMm { get; set; } = 500;
        public double ProbeOffsetMm { get; set; } = 600;
        public double SampleStepMm { get; set; } = 1500;
        public bool WriteParameters { get; set; } = true;
        public bool CreateCheckView { get; set; } = true;
        public string ReportPath { get; set; }
        /// <summary>
        /// Each parameter name is a plain settable string, so a project with other names can
        /// override the defaults per run.
        /// </summary>
        public string IsExteriorParameterName { get; set; } = "BI_Наружная конструкция";
        public string EnvelopeTypeParameterName { get; set; } = "BI_Тип ограждения";
        public string DetectionMethodParameterName { get; set; } = "BI_Метод определения";
        public string PackageIdParameterName { get; set; } = "BI_ID_Пакета_ОК";
        public string CommentParameterName { get; set; } = "BI_Комментарий_проверки";
    }
}

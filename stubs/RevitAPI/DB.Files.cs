// Stand-in for the Revit API (Autodesk.Revit.DB): model paths, open/save options, external file
// references, export options, the performance adviser and failure processing.
namespace Autodesk.Revit.DB
{
    public abstract class ModelPath { }

    public class FilePath : ModelPath
    {
        public FilePath(string path) { Path = path; }
        internal string Path { get; }
    }

    public class ServerPath : ModelPath
    {
        public ServerPath(string serverName, string path) { Server = serverName; Path = path; }
        internal string Server { get; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new FilePath(path);

        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path switch
        {
            ServerPath server => "RSN://" + server.Server + "/" + server.Path,
            FilePath file => file.Path,
            _ => ""
        };
    }

    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets, ClearTransmittedSaveAsNewCentral }
    public enum WorksetConfigurationOption { OpenAllWorksets, CloseAllWorksets, OpenLastViewed }

    public class WorksetConfiguration
    {
        public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }
        public WorksetConfigurationOption Option { get; }
    }

    public class OpenOptions
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public WorksetConfiguration WorksetConfiguration { get; private set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration configuration) => WorksetConfiguration = configuration;
    }

    public class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
    }

    public class SaveAsOptions
    {
        public bool Compact { get; set; }
        public int MaximumBackups { get; set; }
        public bool OverwriteExistingFile { get; set; }
        public WorksharingSaveAsOptions WorksharingOptions { get; private set; }
        public void SetWorksharingOptions(WorksharingSaveAsOptions options) => WorksharingOptions = options;
    }

    public enum ExternalFileReferenceType { CADLink, DWFMarkup, Decal, KeynoteTable, RevitLink, Schedule, AssemblyCodeTable }

    public class ExternalFileReference
    {
        public ExternalFileReference(ExternalFileReferenceType type, string absolutePath)
        {
            ExternalFileReferenceType = type;
            AbsolutePath = absolutePath;
        }

        public ExternalFileReferenceType ExternalFileReferenceType { get; }
        private string AbsolutePath { get; }
        public ModelPath GetAbsolutePath() => AbsolutePath == null ? null : new FilePath(AbsolutePath);
    }

    public static partial class ExternalFileUtils
    {
        public static ICollection<ElementId> GetAllExternalFileReferences(Document document) =>
            document.Elements.Where(e => e.ExternalFileReference != null).Select(e => e.Id).ToList();
    }

    public enum NavisworksExportScope { Model, View, SelectedElements }
    public enum NavisworksCoordinates { Internal, Shared }
    public enum NavisworksParameters { None, Elements, All }

    public class NavisworksExportOptions
    {
        public bool ExportLinks { get; set; }
        public NavisworksExportScope ExportScope { get; set; }
        public bool ConvertElementProperties { get; set; }
        public bool ConvertLights { get; set; }
        public bool ConvertLinkedCADFormats { get; set; }
        public NavisworksCoordinates Coordinates { get; set; }
        public NavisworksParameters Parameters { get; set; }
        public double FacetingFactor { get; set; }
        public bool DivideFileIntoLevels { get; set; }
        public bool ExportElementIds { get; set; }
        public bool ExportParts { get; set; }
        public bool ExportRoomAsAttribute { get; set; }
        public bool ExportRoomGeometry { get; set; }
        public bool ExportUrls { get; set; }
        public bool FindMissingMaterials { get; set; }
        public ElementId ViewId { get; set; }
    }

    public class PerformanceAdviserRuleId { }

    /// <summary>Stand-in: an adviser with no rules.</summary>
    public class PerformanceAdviser
    {
        public static PerformanceAdviser GetPerformanceAdviser() => new PerformanceAdviser();
        public IList<PerformanceAdviserRuleId> GetAllRuleIds() => new List<PerformanceAdviserRuleId>();
        public string GetRuleName(PerformanceAdviserRuleId id) => "";
        public string GetRuleDescription(PerformanceAdviserRuleId id) => "";
        public IList<FailureMessage> ExecuteRules(Document document, IList<PerformanceAdviserRuleId> rules) => new List<FailureMessage>();
    }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public class FailureMessage
    {
        private readonly ICollection<ElementId> _failing;
        public FailureMessage(string description, ICollection<ElementId> failing) { Description = description; _failing = failing; }
        public string Description { get; }
        public ICollection<ElementId> GetFailingElements() => _failing;
    }

    public partial class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;
        public FailureMessageAccessor(FailureSeverity severity) { _severity = severity; }
        public FailureSeverity GetSeverity() => _severity;
    }

    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages;
        public FailuresAccessor(IEnumerable<FailureMessageAccessor> messages) { _messages = messages.ToList(); }
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
        /// <summary>
        /// Any message is removed here, whatever its severity; Revit throws when the message is not
        /// a warning.
        /// </summary>
        public void DeleteWarning(FailureMessageAccessor message) => _messages.Remove(message);
    }

    public enum ExportRange { VisibleRegionOfCurrentView, SetOfViews }
    public enum ImageFileType { PNG }
    public enum ZoomFitType { FitToPage, Zoom }

    public partial class ImageExportOptions
    {
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor _accessor;
        public FailuresProcessingEventArgs(FailuresAccessor accessor) { _accessor = accessor; }
        public FailureProcessingResult ProcessingResult { get; private set; }
        public FailuresAccessor GetFailuresAccessor() => _accessor;
        public void SetProcessingResult(FailureProcessingResult result) => ProcessingResult = result;
    }
}

// Stand-in for the Revit API (Autodesk.Revit.DB): element kinds, geometry values, browser
// organisation and the document events, as the add-in reads them.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Level : Element
    {
        public double Elevation { get; set; }
    }

    public class HostObject : Element { }
    public partial class Wall : HostObject { }
    public class Group : Element { }
    public class AssemblyInstance : Element { }
    public class DirectShape : Element
    {
        public string ApplicationId { get; set; } = "";
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
    }

    public partial class CurveElement : Element
    {
        public Element LineStyle { get; set; }
    }

    public partial class Dimension : Element { }
    public partial class SpotDimension : Dimension { }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static class UnitTypeId
    {
        /// <summary>
        /// Each TypeId here is a short bare name, unlike the longer qualified identifiers that
        /// Revit's own UnitTypeId members carry, so a real id string would hit the throwing branch
        /// of Factor.
        /// </summary>
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("meters");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("millimeters");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("squareMeters");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("cubicMeters");
    }

    /// <summary>Internal units are feet, square feet and cubic feet.</summary>
    public static class UnitUtils
    {
        /// <summary>
        /// Only these four units convert in this stub, and any other ForgeTypeId throws, unlike
        /// Revit's UnitUtils, which converts every unit it defines.
        /// </summary>
        private static double Factor(ForgeTypeId unit) => unit.TypeId switch
        {
            "meters" => 0.3048,
            "millimeters" => 304.8,
            "squareMeters" => 0.3048 * 0.3048,
            "cubicMeters" => 0.3048 * 0.3048 * 0.3048,
            _ => throw new Exceptions.ArgumentException("Единица не поддерживается: " + unit.TypeId)
        };

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * Factor(unit);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / Factor(unit);
    }

    public class ElevationMarker : Element
    {
        /// <summary>Stand-in: the views in the marker's slots (null for an empty slot).</summary>
        public List<ElementId> Slots { get; } = new List<ElementId>();
        public int MaximumViewCount => Slots.Count;
        public ElementId GetViewId(int index) => Slots[index] ?? ElementId.InvalidElementId;
    }

    public partial class Viewport : Element
    {
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
    }

    public class ScheduleDefinition
    {
        public bool IsKeySchedule { get; set; }
        public bool IsMaterialTakeoff { get; set; }
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
    }

    public class ViewSchedule : View
    {
        public ViewSchedule() { ViewType = ViewType.Schedule; }
        public bool IsTitleblockRevisionSchedule { get; set; }
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
    }

    public class FolderItemInfo
    {
        public FolderItemInfo(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Stand-in: the project browser's sheet folders, as the host sets them.</summary>
    public partial class BrowserOrganization
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, BrowserOrganization> ForSheets = new();

        public Dictionary<ElementId, IList<FolderItemInfo>> Folders { get; } = new Dictionary<ElementId, IList<FolderItemInfo>>();

        public static BrowserOrganization GetCurrentBrowserOrganizationForSheets(Document document) => ForSheets.GetOrCreateValue(document);

        public IList<FolderItemInfo> GetFolderItems(ElementId elementId) =>
            Folders.TryGetValue(elementId, out var folders) ? folders : new List<FolderItemInfo>();
    }

    public class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything) { RelinquishEverything = relinquishEverything; }
        public bool RelinquishEverything { get; }
    }

    public class TransactWithCentralOptions { }

    public static class WorksharingUtils
    {
        /// <summary>Stand-in: no central model to give ownership back to.</summary>
        public static void RelinquishOwnership(Document document, RelinquishOptions generalCategories, TransactWithCentralOptions options) { }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation { TransactionCommitted, TransactionUndone, TransactionRedone, TransactionRolledBack, TransactionGroupRolledBack }

    public class DocumentChangedEventArgs : EventArgs
    {
        public UndoOperation Operation { get; set; }
        private readonly Document _document;
        private readonly ICollection<ElementId> _added, _modified, _deleted;
        private readonly ICollection<string> _transactions;

        public DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified,
            ICollection<ElementId> deleted, ICollection<string> transactionNames)
        {
            _document = document;
            _added = added;
            _modified = modified;
            _deleted = deleted;
            _transactions = transactionNames;
        }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
        public ICollection<string> GetTransactionNames() => _transactions;
    }

    public class DocumentSynchronizedWithCentralEventArgs : EventArgs
    {
        public DocumentSynchronizedWithCentralEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}

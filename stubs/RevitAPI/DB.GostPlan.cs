// Stand-in for the Revit API (Autodesk.Revit.DB, .Architecture) parts of the GOST plan dimensions and the exterior envelope: wall kinds, floor plans made on a level or duplicated, categories a view can hide, the line category by its id, text notes turned about a vertical axis, "contains" filter rules, phases and the rooms on the two sides of a window or door, a room's unbounded height.
using System.Collections;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public enum WallKind { Basic = 0, Curtain = 1 }

    public partial class WallType
    {
        /// <summary>Stand-in: basic unless the host sets another kind.</summary>
        public WallKind Kind { get; set; } = WallKind.Basic;
    }

    public partial class ViewPlan
    {
        /// <summary>A floor plan of the level, of a floor plan view type, named after the level as Revit does (a number added when taken).</summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.FloorPlan })
                throw new Exceptions.ArgumentException("Тип вида не план этажа: " + viewFamilyTypeId);
            var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException("Нет уровня: " + levelId);
            var taken = document.Elements.OfType<ViewPlan>().Select(v => v.Name).ToHashSet();
            var name = level.Name;
            for (var n = 1; taken.Contains(name); n++)
                name = level.Name + " (" + n + ")";
            var plan = document.Add(new ViewPlan { Name = name, GenLevel = level });
            plan.ChangeTypeId(viewFamilyTypeId);
            return plan;
        }
    }

    public partial class View
    {
        /// <summary>As in Revit, a view whose template controls it hides no category itself.</summary>
        public bool CanCategoryBeHidden(ElementId categoryId) =>
            ViewTemplateId == ElementId.InvalidElementId && categoryId != null && categoryId != ElementId.InvalidElementId;

        /// <summary>Duplicate of a plan without its detailing: the level, type, scale, crop, template and what it hides or overrides.</summary>
        private ElementId DuplicatePlan()
        {
            var copy = AddCopy(new ViewPlan { GenLevel = GenLevel, Scale = Scale, CropBox = CropBox, CropBoxActive = CropBoxActive });
            if (GetTypeId() != ElementId.InvalidElementId)
                copy.ChangeTypeId(GetTypeId());
            return copy.Id;
        }
    }

    public partial class Categories
    {
        public Category get_Item(BuiltInCategory categoryId) => Category.GetCategory(null, categoryId);
    }

    public partial class TextNoteOptions
    {
        /// <summary>No type yet: TextNote.Create refuses it until TypeId is set.</summary>
        public TextNoteOptions() : this(ElementId.InvalidElementId) { }
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>Stand-in: text notes only, about a vertical axis: its point turns by the angle (counter-clockwise seen from above the axis).</summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            var note = document.GetElement(elementId) as TextNote
                ?? throw new Exceptions.ArgumentException("Стенд: поворачиваются только текстовые примечания: " + elementId);
            if (Math.Abs(Math.Abs(axis.Direction.Z) - 1) > 1e-9)
                throw new Exceptions.ArgumentException("Стенд: поворот только вокруг вертикальной оси.");
            angle *= Math.Sign(axis.Direction.Z);
            XYZ Turn(XYZ v) => new XYZ(v.X * Math.Cos(angle) - v.Y * Math.Sin(angle), v.X * Math.Sin(angle) + v.Y * Math.Cos(angle), v.Z);
            note.Coord = axis.Origin + Turn(note.Coord - axis.Origin);
        }
    }

    public static partial class ParameterFilterRuleFactory
    {
        /// <summary>Passes a value that holds the text, case aside.</summary>
        public static FilterRule CreateContainsRule(ElementId parameter, string value) =>
            new FilterRule(parameter, s => s.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public class Phase : Element { }

    public class PhaseArray : IEnumerable
    {
        private readonly List<Phase> _items;
        internal PhaseArray(IEnumerable<Phase> phases) { _items = phases.ToList(); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public sealed partial class Document
    {
        /// <summary>Stand-in: the phases the host added, in that order.</summary>
        public PhaseArray Phases => new PhaseArray(Elements.OfType<Phase>());
    }

    public partial class FamilyInstance
    {
        /// <summary>Stand-in: the rooms on the two sides of a window or door, as the host sets them; the same in every phase.</summary>
        public Room FromRoom { get; set; }
        public Room ToRoom { get; set; }

        public Room get_FromRoom(Phase phase) => FromRoom;
        public Room get_ToRoom(Phase phase) => ToRoom;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        /// <summary>The room's height, as its point-in-room test takes it: volume over area (0 without either).</summary>
        public double UnboundedHeight => Area > 0 && Volume > 0 ? Volume / Area : 0;
    }
}

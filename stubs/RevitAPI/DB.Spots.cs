// Stand-in for the Revit API (Autodesk.Revit.DB) parts that annotate a view: spot elevations on
// detail or model lines, text notes, dimension and text types, line subcategories and their styles,
// per-view element overrides and hiding, moving elements, and length formatting. Elements are made
// and kept in memory; Revit's own checks that the code meets (a curve in the view's plane, a spot's
// origin on its host) are made, nothing is drawn.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear, SpotElevation }

    public class DimensionType : ElementType
    {
        public DimensionStyleType StyleType { get; set; }
    }

    public class SpotDimensionType : DimensionType { }

    public class TextNoteType : ElementType { }

    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum VerticalTextAlignment { Top, Middle, Bottom }

    public partial class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
    }

    public partial class TextNote : Element
    {
        public string Text { get; set; } = "";
        public XYZ Coord { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            if (!(document.GetElement(options.TypeId) is TextNoteType))
                throw new Exceptions.ArgumentException("Нет такого типа текста: " + options.TypeId);
            var note = document.Add(new TextNote
            {
                Text = text,
                Coord = position,
                HorizontalAlignment = options.HorizontalAlignment,
                VerticalAlignment = options.VerticalAlignment,
                OwnerViewId = viewId,
                ViewSpecific = true
            });
            note.ChangeTypeId(options.TypeId);
            return note;
        }
    }

    public partial class IndependentTag : Element { }

    public partial class CurveElement
    {
        public Curve GeometryCurve { get; internal set; }
        public SketchPlane SketchPlane { get; internal set; }
    }

    public class DetailCurve : CurveElement { }
    public class ModelCurve : CurveElement { }

    public partial class SpotDimension
    {
        public XYZ Origin { get; internal set; }
        public XYZ LeaderShoulderPosition { get; set; }
        private XYZ _leaderEnd;

        /// <summary>As in Revit, a mark with a leader has its text at the leader's end: the text moves with the end.</summary>
        public XYZ LeaderEndPosition
        {
            get => _leaderEnd;
            set
            {
                if (HasLeader && _leaderEnd != null && value != null && TextPosition != null)
                    TextPosition += value - _leaderEnd;
                _leaderEnd = value;
            }
        }

        public XYZ TextPosition { get; set; }
        public bool HasLeader { get; set; }
        public bool LeaderHasShoulder { get; set; }

        public SpotDimensionType SpotDimensionType
        {
            get => Document.GetElement(GetTypeId()) as SpotDimensionType;
            set => ChangeTypeId(value.Id);
        }

        public bool IsTextPositionAdjustable() => true;

        /// <summary>Stand-in: a spot elevation's side is its type's, so it can't be flipped.</summary>
        public bool CanFlip() => false;

        public void Flip() => throw new Exceptions.InvalidOperationException("Отметку нельзя отразить.");

        public override bool IsValidType(ElementId typeId) =>
            Document.GetElement(typeId) is DimensionType { StyleType: DimensionStyleType.SpotElevation };

        internal override void MoveBy(XYZ translation)
        {
            Origin += translation;
            LeaderShoulderPosition += translation;
            _leaderEnd += translation;
            TextPosition += translation;
        }
    }

    public partial class Element
    {
        private ElementId _typeId = ElementId.InvalidElementId;

        public bool ViewSpecific { get; set; }
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetTypeId() => _typeId;

        public virtual bool IsValidType(ElementId typeId) => Document.GetElement(typeId) is ElementType;

        public void ChangeTypeId(ElementId typeId)
        {
            if (!IsValidType(typeId))
                throw new Exceptions.ArgumentException("Тип не подходит элементу: " + typeId);
            _typeId = typeId;
        }

        public bool CanBeHidden(View view) => !(this is View) && !(this is ElementType);

        public bool IsHidden(View view) => view.HiddenElements.Contains(Id);

        internal virtual void MoveBy(XYZ translation)
        {
            switch (Location)
            {
                case LocationPoint point: point.Point += translation; break;
                case LocationCurve curve: curve.Curve = Line.CreateBound(curve.Curve.GetEndPoint(0) + translation, curve.Curve.GetEndPoint(1) + translation); break;
                default: throw new Exceptions.InvalidOperationException("Элемент нельзя переместить: " + Id);
            }
        }
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation) =>
            (document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("Элемент не найден: " + elementId)).MoveBy(translation);
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public partial class OverrideGraphicSettings
    {
        public bool Halftone { get; private set; }
        public Color ProjectionLineColor { get; private set; }
        public int Transparency { get; private set; }

        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        /// <summary>
        /// This stub ignores the weight and keeps no line weight. Revit stores the given projection
        /// line weight in the settings.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) => this;
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }
    }

    public partial class View
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        internal HashSet<ElementId> HiddenElements { get; } = new HashSet<ElementId>();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrides) => _overrides[elementId] = overrides;

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _overrides.TryGetValue(elementId, out var overrides) ? overrides : new OverrideGraphicSettings();

        public void HideElements(ICollection<ElementId> elementIds) => HiddenElements.UnionWith(elementIds);

        public void UnhideElements(ICollection<ElementId> elementIds) => HiddenElements.ExceptWith(elementIds);
    }

    public partial class View3D
    {
        /// <summary>
        /// Revit's View3D only reads IsLocked and IsPerspective; locking is done through its own
        /// methods, and perspective is fixed when the view is made. This stub lets either flag be
        /// set directly.
        /// </summary>
        public bool IsLocked { get; set; }
        public bool IsPerspective { get; set; }
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector WhereElementIsElementType() { _items = _items.Where(e => e is ElementType); return this; }
    }

    public enum GraphicsStyleType { Projection, Cut }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        public Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public partial class Parameter
    {
        public StorageType StorageType { get; set; } = StorageType.String;
        public Definition Definition { get; set; }

        public int AsInteger() => int.TryParse(Value, out var value) ? value : 0;
        public ElementId AsElementId() => long.TryParse(Value, out var value) ? new ElementId(value) : ElementId.InvalidElementId;

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(int value) => Store(StorageType.Integer, value.ToString(CultureInfo.InvariantCulture));
        public bool Set(ElementId value) => Store(StorageType.ElementId, value.ToString());

        private bool Store(StorageType type, string value)
        {
            if (IsReadOnly || StorageType != type)
                throw new Exceptions.InvalidOperationException("Параметр только для чтения или другого вида.");
            Value = value;
            return true;
        }
    }

    public partial class Category
    {
        /// <summary>Subcategories are elements in Revit (positive ids); these lie above any id a stand-in document gives.</summary>
        private static long _nextSubcategoryId = 900000000;
        private readonly List<Category> _subCategories = new List<Category>();
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();

        internal Category(Category parent, string name)
        {
            Parent = parent;
            Name = name;
            BuiltInCategory = BuiltInCategory.INVALID;
            Id = new ElementId(Interlocked.Increment(ref _nextSubcategoryId));
        }

        public Category Parent { get; }
        public IEnumerable<Category> SubCategories => _subCategories.ToList();
        public Color LineColor { get; set; }

        /// <summary>Stand-in: nothing is drawn, so line weights are not kept.</summary>
        public void SetLineWeight(int lineWeight, GraphicsStyleType type) { }

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type)
        {
            lock (_styles)
            {
                if (!_styles.TryGetValue(type, out var style))
                    _styles[type] = style = new GraphicsStyle { Name = Name, GraphicsStyleCategory = this };
                return style;
            }
        }

        internal Category AddSubcategory(string name)
        {
            lock (_subCategories)
            {
                if (_subCategories.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new Exceptions.ArgumentException("Подкатегория уже есть: " + name);
                var sub = new Category(this, name);
                _subCategories.Add(sub);
                return sub;
            }
        }
    }

    public partial class Categories
    {
        public Category NewSubcategory(Category parentCategory, string name) => parentCategory.AddSubcategory(name);
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public partial class Level
    {
        /// <summary>Stand-in: the project base point sits at the internal origin.</summary>
        public double ProjectElevation => Elevation;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("length");
    }

    /// <summary>Stand-in: the project's units, lengths in millimetres.</summary>
    public class Units { }

    public static class UnitFormatUtils
    {
        /// <summary>Length in millimetres, rounded as Revit's default millimetre accuracy (whole numbers).</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            // Revit formats any measurable spec by the document's units and honours forEditing.
            // This stub accepts only length and throws for any other spec. It ignores both units
            // and forEditing, and always gives whole millimetres in the current culture.
            if (specTypeId.TypeId != SpecTypeId.Length.TypeId)
                throw new Exceptions.ArgumentException("Вид величины не поддерживается: " + specTypeId.TypeId);
            return Math.Round(UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters)).ToString(CultureInfo.CurrentCulture);
        }
    }

    public sealed partial class Document
    {
        private Units _units;

        public Settings Settings { get; } = new Settings();

        public Units GetUnits() => _units ??= new Units();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        private const double Tolerance = 1e-6;

        /// <summary>The curve must lie in a plane of the view (square to its view direction).</summary>
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            var depth = view.ViewDirection.Normalize();
            if (Math.Abs((geometryCurve.GetEndPoint(1) - geometryCurve.GetEndPoint(0)).DotProduct(depth)) > Tolerance)
                throw new Exceptions.ArgumentException("Кривая не лежит в плоскости вида.");
            return AddCurve(new DetailCurve { ViewSpecific = true, OwnerViewId = view.Id }, geometryCurve, null);
        }

        /// <summary>The curve must lie in the sketch plane.</summary>
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            var plane = sketchPlane.GetPlane();
            foreach (var point in new[] { geometryCurve.GetEndPoint(0), geometryCurve.GetEndPoint(1) })
                if (Math.Abs((point - plane.Origin).DotProduct(plane.Normal)) > Tolerance)
                    throw new Exceptions.ArgumentException("Кривая не лежит в плоскости эскиза.");
            return AddCurve(new ModelCurve(), geometryCurve, sketchPlane);
        }

        /// <summary>
        /// A spot elevation of the origin's height on the referenced line (the origin must lie on it),
        /// shown on the view, dependent on the line's element; its text starts at the leader end.
        /// </summary>
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            var host = Owner.GetElement(reference) as CurveElement
                ?? throw new Exceptions.ArgumentException("Ссылка не на линию.");
            var line = reference.GeometryObject as Curve ?? host.GeometryCurve;
            if (line.Project(origin).Distance > Tolerance)
                throw new Exceptions.InvalidOperationException("Точка отметки не лежит на элементе.");
            var spotType = new FilteredElementCollector(Owner).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .FirstOrDefault(t => t.StyleType == DimensionStyleType.SpotElevation)
                ?? throw new Exceptions.InvalidOperationException("В проекте нет типа высотной отметки.");
            var spot = Owner.Add(new SpotDimension
            {
                Origin = origin,
                LeaderShoulderPosition = bend,
                LeaderEndPosition = end,
                TextPosition = hasLeader ? end : origin,
                HasLeader = hasLeader,
                OwnerViewId = view.Id,
                ViewSpecific = true,
                Category = Category.GetCategory(Owner, BuiltInCategory.OST_SpotElevations)
            });
            spot.DependsOn.Add(host.Id);
            spot.ChangeTypeId(spotType.Id);
            return spot;
        }

        private T AddCurve<T>(T curve, Curve geometryCurve, SketchPlane sketchPlane) where T : CurveElement
        {
            curve.GeometryCurve = geometryCurve;
            curve.SketchPlane = sketchPlane;
            curve.Category = Category.GetCategory(Owner, BuiltInCategory.OST_Lines);
            curve.Parameters.Insert(new Parameter { BuiltInParameter = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, Definition = new Definition("Комментарии") });
            curve.Geometry.Add(geometryCurve);
            return Owner.Add(curve);
        }
    }
}

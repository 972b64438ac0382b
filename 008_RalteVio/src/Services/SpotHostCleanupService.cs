/*
 * Deletes leftover helper curves and DirectShapes that hosted spot elevations once no spot
 * dimension depends on them. DocumentChanged only records the last editable document that had
 * deletions. Idling then takes and clears that document, scans it and deletes the orphans in its
 * own transaction. _pendingDoc is shared between the two handlers under the Gate lock and holds
 * one document, so a later change elsewhere replaces an earlier one. Exceptions in both handlers
 * are swallowed.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using UiIdlingEventArgs = Autodesk.Revit.UI.Events.IdlingEventArgs;

namespace RalteVio.Services;

/// <summary>
/// После удаления элементов служебные линии и формы-хосты отметок могут остаться
/// в модели. Слушаем DocumentChanged, и на Idling (вне транзакции)
/// удаляем все ZALLAVEL-хосты без оставшихся зависимых отметок.
/// </summary>
internal static class SpotHostCleanupService
{
    /// <summary>
    /// Kept so Stop can unsubscribe from the same application that Start subscribed to.
    /// </summary>
    private static UIControlledApplication _uiControlled;
    private static bool _started;
    private static Document _pendingDoc;
    private const string HostCommentPrefix = "ZALLAVEL Spot Host";
    private const string LeaderCommentPrefix = "ZALLAVEL Spot Leader";

    public static void Start(UIControlledApplication application)
    {
        if (application == null) return;

        lock (Gate)
        {
            // A repeated Start does nothing, which prevents double event subscription.
            if (_started) return;
            _uiControlled = application;
            _uiControlled.ControlledApplication.DocumentChanged += OnDocumentChanged;
            _uiControlled.Idling += OnIdling;
            _started = true;
        }
    }

    public static void Stop()
    {
        lock (Gate)
        {
            if (!_started || _uiControlled == null) return;
            _uiControlled.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            _uiControlled.Idling -= OnIdling;
            _uiControlled = null;
            _pendingDoc = null;
            _started = false;
        }
    }

    private static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
    {
        try
        {
            if (e == null) return;
            var deleted = e.GetDeletedElementIds();
            if (deleted == null || deleted.Count == 0) return;
            var doc = e.GetDocument();
            if (doc == null || doc.IsReadOnly) return;

            // Only the document is remembered, not the deleted ids. The idle pass rescans the
            // whole model.
            lock (Gate) { _pendingDoc = doc; }
        }
        catch
        {
        }
    }

    private static void OnIdling(object sender, UiIdlingEventArgs e)
    {
        Document target;
        lock (Gate)
        {
            // Taking and clearing under the lock means each recorded change triggers at most one
            // cleanup pass.
            target = _pendingDoc;
            _pendingDoc = null;
        }
        if (target == null) return;

        try
        {
            // The document may have been closed or become read-only between the two events.
            if (!target.IsValidObject || target.IsReadOnly) return;

            var ids = CollectOrphanHostIds(target);
            if (ids.Count == 0) return;

            // The deletion raises DocumentChanged again, which queues one more scan. That scan
            // normally finds nothing.
            using var trans = new Transaction(target, "ZALLAVEL — удаление линий хостов отметок");
            trans.Start();
            target.Delete(ids);
            trans.Commit();
        }
        catch
        {
        }
    }

    private static List<ElementId> CollectOrphanHostIds(Document doc)
    {
        var result = new List<ElementId>();
        var curves = new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).Cast<CurveElement>();
        foreach (var curve in curves)
        {
            if (!IsSpotServiceLine(curve)) continue;
            if (HostHasSpotDependents(curve)) continue;
            result.Add(curve.Id);
        }

        var shapes = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>();
        foreach (var shape in shapes)
        {
            if (!IsSpotHostShape(shape)) continue;
            if (HostHasSpotDependents(shape)) continue;
            result.Add(shape.Id);
        }

        return result.Distinct().ToList();
    }

    // Служебная линия распознаётся по комментарию с префиксом ZALLAVEL.
    private static bool IsSpotServiceLine(CurveElement curve)
    {
        if (curve == null) return false;
        string cmt = GetComment(curve);
        if (!string.IsNullOrEmpty(cmt)
            && (cmt.StartsWith(HostCommentPrefix, System.StringComparison.OrdinalIgnoreCase)
                || cmt.StartsWith(LeaderCommentPrefix, System.StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Fallback: проверка по имени стиля линии.
        try
        {
            var style = curve.LineStyle;
            // Falls back to the graphics style category name when the style has no name.
            string name = style?.Name ?? (style as GraphicsStyle)?.GraphicsStyleCategory?.Name;
            return !string.IsNullOrEmpty(name)
                && name.IndexOf(HostCommentPrefix, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsSpotHostShape(DirectShape shape)
    {
        if (shape == null) return false;
        // Matches an exact, case-sensitive ApplicationId first. Otherwise the shape's name must
        // contain the host prefix, ignoring case.
        if (string.Equals(shape.ApplicationId, "ZALLAVEL.LevelSpotElevations", System.StringComparison.Ordinal)) return true;
        string name = shape.Name;
        return !string.IsNullOrEmpty(name)
            && name.IndexOf(HostCommentPrefix, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string GetComment(Element element)
    {
        try
        {
            var p = element?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            return p?.AsString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Any failed lookup counts as having dependents, so a host whose state is unclear is kept. The
    /// second query goes through the Dimension filter and checks each element's type for
    /// SpotDimension.
    /// </summary>
    private static bool HostHasSpotDependents(Element host)
    {
        if (host == null) return false;
        try
        {
            var direct = host.GetDependentElements(new ElementClassFilter(typeof(SpotDimension)));
            if (direct != null && direct.Count > 0) return true;
        }
        catch
        {
            return true;
        }
        try
        {
            var all = host.GetDependentElements(new ElementClassFilter(typeof(Dimension)));
            if (all == null) return false;
            foreach (var id in all)
            {
                var elem = host.Document.GetElement(id);
                if (elem is SpotDimension) return true;
            }
        }
        catch
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// A static readonly initializer, set before any static member of the class runs, so the lock
    /// object exists by the first Start.
    /// </summary>
    private static readonly object Gate = new object();
}

/*
 * Writes and reads an ExtensibleStorage marker that tags elements created by the openings tool, so
 * that a later run can find them again. Mark attaches an entity that holds the tool id, the kind
 * and optional link, source and view UniqueIds. IsZallavel and the getters read that entity back
 * through TryGet, and FindMarked scans the document and filters by kind, link and view.
 * EnsureSchema creates the schema on the first Mark. Everywhere else the schema is only looked up
 * by its fixed GUID, so reads find nothing until it exists.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RalteVio.Services.Openings;

/// <summary>
/// ExtensibleStorage maркер объектов инструмента «Проёмы».
/// Созданные инструментом элементы получают запись, чтобы
/// повторный запуск инструмента мог найти ранее созданные элементы.
/// </summary>
internal static class OpeningsStorage
{
    private const string SchemaName = "RalteVioOpenings";

    // GUID фиксирован — менять нельзя (записи уже могут лежать в файлах).
    private static readonly Guid SchemaId = new("A7C4E2F1-9B8D-4E6A-91C3-5D2F0A8B7E44");

    /// <summary>
    /// Written into every marker and compared ordinally by IsZallavel; an entity of this schema
    /// with any other ToolId is treated as unmarked.
    /// </summary>
    private const string ToolId = "Openings";

    private const string FieldTool = "ToolId";
    private const string FieldKind = "Kind";      // Opening | Tag | Dimension
    private const string FieldLink = "LinkUniqueId";
    private const string FieldSource = "SourceUniqueId"; // UniqueId элемента в связанном файле
    private const string FieldView = "ViewUniqueId"; // UniqueId вида, в котором создан элемент

    /// <summary>
    /// These are the expected Kind values. Mark accepts any string, and kind matching is ordinal
    /// and case-sensitive.
    /// </summary>
    public const string KindOpening = "Opening";
    public const string KindTag = "Tag";
    public const string KindDimension = "Dimension";

    // ------------------------------------------------------------------

    public static void Mark(Element element, string kind, string? linkUniqueId = null, string? sourceUniqueId = null, string? viewUniqueId = null)
    {
        if (element == null) return;
        // Any exception is swallowed, for example one from SetEntity called outside a transaction,
        // so the caller gets no sign that the marker was not written.
        try
        {
            var schema = EnsureSchema();
            var entity = new Entity(schema);
            entity.Set(schema.GetField(FieldTool), ToolId);
            // Null arguments are stored as empty strings, so a getter returns "" rather than null
            // for a marked element that has no link or source.
            entity.Set(schema.GetField(FieldKind), kind ?? string.Empty);
            entity.Set(schema.GetField(FieldLink), linkUniqueId ?? string.Empty);
            entity.Set(schema.GetField(FieldSource), sourceUniqueId ?? string.Empty);
            entity.Set(schema.GetField(FieldView), viewUniqueId ?? string.Empty);
            element.SetEntity(entity);
        }
        catch
        {
            // Не блокируем основную операцию из-за невозможности записать метку.
        }
    }

    public static bool IsZallavel(Element element, string? kind = null)
    {
        var entity = TryGet(element);
        // GetEntity returns an invalid entity when the element holds no data for the schema, so
        // IsValid is checked before any field is read.
        if (entity == null || !entity.IsValid()) return false;

        var schema = entity.Schema;
        var tool = entity.Get<string>(schema.GetField(FieldTool));
        if (!string.Equals(tool, ToolId, StringComparison.Ordinal)) return false;

        // A null or empty kind accepts every kind written by this tool.
        if (string.IsNullOrEmpty(kind)) return true;
        var k = entity.Get<string>(schema.GetField(FieldKind));
        return string.Equals(k, kind, StringComparison.Ordinal);
    }

    public static string? GetLinkUniqueId(Element element)
    {
        var entity = TryGet(element);
        if (entity == null || !entity.IsValid()) return null;
        return entity.Get<string>(entity.Schema.GetField(FieldLink));
    }

    /// <summary>
    /// UniqueId элемента-источника в СВЯЗАННОМ файле, на базе которого данный
    /// элемент был построен. Если записи нет — возвращает null.
    /// </summary>
    public static string? GetSourceUniqueId(Element element)
    {
        var entity = TryGet(element);
        if (entity == null || !entity.IsValid()) return null;
        return entity.Get<string>(entity.Schema.GetField(FieldSource));
    }

    public static IList<ElementId> FindMarked(Document doc, string kind, string? linkUniqueId = null, string? viewUniqueId = null)
    {
        var result = new List<ElementId>();
        if (doc == null) return result;

        // If the schema is not found, no element can carry the marker, so the full element scan is
        // skipped.
        var schema = Schema.Lookup(SchemaId);
        if (schema == null) return result;

        // Every non-type element in the document is visited, so the cost grows with model size.
        foreach (var el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            // IsZallavel already requires ToolId "Openings" and, when kind is non-empty, an exact
            // ordinal match on Kind; an empty kind matches every marked element.
            if (!IsZallavel(el, kind)) continue;

            var entity = TryGet(el);
            if (entity == null) continue;

            if (!string.IsNullOrEmpty(linkUniqueId))
            {
                var link = entity.Get<string>(schema.GetField(FieldLink));
                // Link and view filters compare case-insensitively, unlike kind, and an empty
                // filter argument turns that check off.
                if (!string.Equals(link, linkUniqueId, StringComparison.OrdinalIgnoreCase)) continue;
            }

            if (!string.IsNullOrEmpty(viewUniqueId))
            {
                var view = entity.Get<string>(schema.GetField(FieldView));
                if (!string.Equals(view, viewUniqueId, StringComparison.OrdinalIgnoreCase)) continue;
            }

            result.Add(el.Id);
        }

        return result;
    }

    // ------------------------------------------------------------------

    private static Entity? TryGet(Element element)
    {
        // Any exception during lookup or read becomes null, so callers only need null and IsValid
        // checks.
        try
        {
            var schema = Schema.Lookup(SchemaId);
            if (schema == null || element == null) return null;
            return element.GetEntity(schema);
        }
        catch
        {
            return null;
        }
    }

    private static Schema EnsureSchema()
    {
        // Revit cannot redefine a schema for an existing GUID. The field names built below must
        // match the GetField constants and the schemas already saved in files under SchemaId.
        var existing = Schema.Lookup(SchemaId);
        if (existing != null) return existing;

        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(FieldTool, typeof(string));
        builder.AddSimpleField(FieldKind, typeof(string));
        builder.AddSimpleField(FieldLink, typeof(string));
        builder.AddSimpleField(FieldSource, typeof(string));
        builder.AddSimpleField(FieldView, typeof(string));
        return builder.Finish();
    }
}

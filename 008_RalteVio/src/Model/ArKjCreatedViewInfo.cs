using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    /// <summary>3D-вид визуального анализа АР-КЖ, созданный или обновлённый на этаж.</summary>
    public sealed class ArKjCreatedViewInfo
    {
        public ElementId ViewId { get; set; }

        public string Name { get; set; }

        public string LevelName { get; set; }

        public ElementId LevelId { get; set; }

        public ArKjCheckCategoryKind Category { get; set; }
    }
}

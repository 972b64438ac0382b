// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices): the host sets the
// active document (its database and an editor that answers prompts from what the host gives).
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices;

public static class Application
{
    public static DocumentCollection DocumentManager { get; } = new();
}

public sealed class DocumentCollection
{
    public Document MdiActiveDocument { get; set; } = null!;
}

public sealed class Document
{
    public Document(Database database, Editor editor)
    {
        Database = database;
        Editor = editor;
    }

    public Database Database { get; }
    public Editor Editor { get; }
}

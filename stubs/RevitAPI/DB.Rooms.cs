// Stand-in for the Revit API parts of rooms (Autodesk.Revit.DB.Architecture.Room: name and number parameters, level, volume) and of linked documents (Document.IsLinked).
namespace Autodesk.Revit.DB
{
    public sealed partial class Document
    {
        /// <summary>Stand-in: a document loaded as another model's link, as the host sets it.</summary>
        public bool IsLinked { get; set; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        private readonly Parameter _name = new Parameter { BuiltInParameter = BuiltInParameter.ROOM_NAME, Value = "" };
        private readonly Parameter _number = new Parameter { BuiltInParameter = BuiltInParameter.ROOM_NUMBER, Value = "" };

        /// <summary>A room is of the Rooms category and has its name and number parameters, as in Revit.</summary>
        public Room()
        {
            Category = Category.GetCategory(null, BuiltInCategory.OST_Rooms);
            Parameters.Insert(_name);
            Parameters.Insert(_number);
        }

        /// <summary>As in Revit, the name reads with the number after it ("Кухня 101"); setting it sets ROOM_NAME.</summary>
        public override string Name
        {
            get => ((_name.AsString() ?? "") + " " + Number).Trim();
            set => _name.Value = value ?? "";
        }

        public string Number { get => _number.AsString() ?? ""; set => _number.Value = value ?? ""; }

        /// <summary>Stand-in: the room's volume in cubic feet, as the host sets it (0 when Revit computes none).</summary>
        public double Volume { get; set; }

        public Level Level => Document?.GetElement(LevelId) as Level;
    }
}

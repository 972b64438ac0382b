using System.ComponentModel;
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    /// <summary>
    /// A room of the thermal zone classification: the class its name gives (AutoClass) and the one the
    /// calculation takes (FinalClass): Heated, Cold, Ignore or StaircaseAllFloors.
    /// </summary>
    public class ThermalZoneRoomRow : INotifyPropertyChanged
    {
        private string _finalClass;

        public ElementId RoomId { get; set; }
        /// <summary>RoomInfo.BuildInstanceKey of the room; the saved classes are keyed by it.</summary>
        public string Key { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string LevelName { get; set; }
        public string AutoClass { get; set; }

        public string FinalClass
        {
            get { return _finalClass; }
            set
            {
                if (_finalClass == value) return;
                _finalClass = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FinalClass)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalteVio.Model
{
    /// <summary>
    /// A row of the room exclusion grid: the rooms of one name, one name on one level, or one room,
    /// as the grouping mode gives them.
    /// </summary>
    public class RoomGroupItem : INotifyPropertyChanged
    {
        private bool _isExcluded;
        private string _buildingUse = RoomBuildingUse.Housing;

        public string RoomType { get; set; }
        /// <summary>Set only when grouping by name and level.</summary>
        public string LevelName { get; set; }
        /// <summary>Set only when grouping by room.</summary>
        public string RoomNumber { get; set; }
        public string InstanceKey { get; set; }
        public int Count { get; set; }
        public string LevelNamesText { get; set; }
        public string ExampleNumbersText { get; set; }
        public double TotalArea { get; set; }
        public double TotalVolume { get; set; }
        public List<RoomInfo> Rooms { get; set; } = new List<RoomInfo>();

        public bool IsExcluded
        {
            get { return _isExcluded; }
            set { if (_isExcluded != value) { _isExcluded = value; OnPropertyChanged(); } }
        }

        public string BuildingUse
        {
            get { return _buildingUse; }
            set { if (_buildingUse != value) { _buildingUse = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// The key RoomBuildingUse.Resolve looks a room up by: the instance key, else "name||level", else the
        /// name, a blank name or level read as "&lt;БЕЗ ИМЕНИ&gt;".
        /// </summary>
        public string GroupKey
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(InstanceKey)) return InstanceKey;
                string name = RoomBuildingUse.NormalizeKey(RoomType);
                return string.IsNullOrWhiteSpace(LevelName) ? name : name + "||" + RoomBuildingUse.NormalizeKey(LevelName);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

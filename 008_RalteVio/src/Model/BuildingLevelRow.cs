/*
 * Holds a level's name and two flags for binding. Residential and Commercial raise PropertyChanged
 * only when their value really changes, while Name raises no notice.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalteVio.Model
{
    /// <summary>A level of the building composition: whether it holds housing, commercial (rental) space, or both.</summary>
    public class BuildingLevelRow : INotifyPropertyChanged
    {
        private bool _residential;
        private bool _commercial;

        public string Name { get; set; }

        public bool Residential
        {
            get { return _residential; }
            set { if (_residential != value) { _residential = value; OnPropertyChanged(); } }
        }

        public bool Commercial
        {
            get { return _commercial; }
            set { if (_commercial != value) { _commercial = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling setter's name, so the Commercial setter raises
        /// "Commercial".
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * Wraps a Revit Level as a selectable list entry; Id, Name and ProjectElevation are read from the
 * level on each access, while the elevation text is a caller-supplied string fixed at
 * construction.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace RalteVio.Model.LevelSpot
{
    public sealed class LevelItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public LevelItem(
            Level level,
            string elevationText)
        {
            Level = level;
            ElevationText = elevationText;
            // New items start selected.
            _isSelected = true;
        }

        public Level Level { get; }

        public ElementId Id => Level.Id;

        public string Name => Level.Name;

        public double ProjectElevation => Level.ProjectElevation;

        public string ElevationText { get; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Raises PropertyChanged only on a real change, so assigning the current value
                // notifies no one.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(
            [CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }
    }
}

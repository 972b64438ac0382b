using System.ComponentModel;

namespace RalteVio.Model
{
    /// <summary>A level of the AR model: its name and elevation in metres; the typical-floors window marks the levels of active groups.</summary>
    public class LevelInfo : INotifyPropertyChanged
    {
        private bool _isInActiveGroup;

        public string Name { get; set; }
        public double Elevation { get; set; }

        public bool IsInActiveGroup
        {
            get { return _isInActiveGroup; }
            set
            {
                if (_isInActiveGroup == value) return;
                _isInActiveGroup = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInActiveGroup)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

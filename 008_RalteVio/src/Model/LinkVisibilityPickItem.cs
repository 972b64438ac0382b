using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalteVio.Model
{
    /// <summary>Base of the link visibility dialog's pick-list entries.</summary>
    internal abstract class LinkVisibilityPickItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title { get; set; }

        /// <summary>Second line of the row (view type, instance count, model or annotation).</summary>
        public string Subtitle { get; set; }

        /// <summary>Lower-case text the dialog's search boxes match against.</summary>
        public string SearchText { get; set; }

        /// <summary>Raises PropertyChanged only on a real change, so the dialog refreshes once per tick.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                    return;
                _isSelected = value;
                Changed();
            }
        }

        private void Changed([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    /// <summary>
    /// One view or schedule placed on a sheet, as the view alignment dialog lists it: the source is
    /// picked with a radio button, the targets with check boxes.
    /// </summary>
    public sealed class ViewAlignmentItem : INotifyPropertyChanged
    {
        private bool _isSource;
        private bool _isSelected;
        private bool _canSelect = true;

        /// <summary>The viewport, or the schedule sheet instance when IsScheduleInstance.</summary>
        public ElementId ViewportId { get; set; }
        public ElementId SheetId { get; set; }
        public ElementId ViewId { get; set; }
        public string ViewName { get; set; }
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public ViewType ViewType { get; set; }
        public bool IsScheduleInstance { get; set; }

        /// <summary>The row's text under its sheet's group; the search box matches it.</summary>
        public string DisplayName
        {
            get { return ViewName; }
        }

        /// <summary>The sheet's group header in the list.</summary>
        public string SheetDisplay
        {
            get { return SheetNumber + " — " + SheetName; }
        }

        public bool IsSource
        {
            get { return _isSource; }
            set { Set(ref _isSource, value); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set(ref _isSelected, value); }
        }

        /// <summary>False for the source, which can't be its own target.</summary>
        public bool CanSelect
        {
            get { return _canSelect; }
            set { Set(ref _canSelect, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set(ref bool field, bool value, [CallerMemberName] string name = null)
        {
            if (field == value)
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

/*
 * Represents one sheet in a renumbering list: its Revit id, group, original number and name, a
 * proposed number and name, and parameter values keyed by string. IsSelected, PreviewNumber and
 * HasConflict raise PropertyChanged on every set, even when the value is unchanged, while the
 * other properties are plain. Status is derived from HasConflict, so that setter also announces
 * Status.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    public sealed class SheetRenumberRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start selected.
        /// </summary>
        private bool _isSelected = true;
        private string _previewNumber;
        private bool _hasConflict;

        public ElementId Id { get; set; }
        public string GroupName { get; set; }
        public string OriginalNumber { get; set; }
        public string OriginalName { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public string PreviewNumber
        {
            get { return _previewNumber; }
            set
            {
                _previewNumber = value;
                OnPropertyChanged();
            }
        }

        public string PreviewName { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so readers need no null check unless a caller assigns
        /// null.
        /// </summary>
        public Dictionary<string, string> ParameterValues { get; set; }
            = new Dictionary<string, string>();

        public bool HasConflict
        {
            get { return _hasConflict; }
            set
            {
                _hasConflict = value;
                OnPropertyChanged();
                // Status has no setter, so its change must be raised here for bound views to
                // refresh it.
                OnPropertyChanged(nameof(Status));
            }
        }

        public string Status
        {
            // Empty text when HasConflict is false.
            get { return HasConflict ? "⚠ Совпадающий номер" : string.Empty; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

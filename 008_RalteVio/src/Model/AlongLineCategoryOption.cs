/*
 * Bindable row for one category that can supply dimension references along a line, taken from the
 * current model or from a link. UseSurfaces and UseAxis are two separate flags, and BindingMode is
 * a text view of them: reading it returns the surface label only when UseSurfaces is true, and
 * writing it sets the two flags to opposite values. Each setter raises PropertyChanged for itself
 * and for the properties derived from it, so bindings to either form stay in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    /// <summary>
    /// Выбираемый источник размеров по линии.
    /// По умолчанию «По оси».
    /// </summary>
    public sealed class AlongLineCategoryOption : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Both labels are compared ordinally by the BindingMode setter; any other string, null
        /// included, selects the axis mode.
        /// </summary>
        public const string BindingModeAxis = "По оси";
        public const string BindingModeSurface = "По поверхности";

        private bool _enabled;
        private bool _useSurfaces;
        /// <summary>
        /// Starts true and _useSurfaces starts false, so a new option reads as axis mode.
        /// </summary>
        private bool _useAxis = true;

        public ElementId Id { get; set; }

        public string CategoryKey { get; set; }

        public string Name { get; set; }

        public string Discipline { get; set; }

        public List<ElementId> MergedCategoryIds { get; set; } = new List<ElementId>();

        /// <summary>Подпись источника (текущая модель или связь).</summary>
        public string SourceLabel { get; set; } = "Текущая модель";

        /// <summary>Id экземпляра связи; InvalidElementId для текущей модели.</summary>
        public ElementId LinkInstanceId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// A null id counts as the current model, the same as InvalidElementId.
        /// </summary>
        public bool IsFromLink =>
            LinkInstanceId != null && LinkInstanceId != ElementId.InvalidElementId;

        public bool Enabled
        {
            get => _enabled;
            set { _enabled = value; Changed(); }
        }

        public bool UseSurfaces
        {
            get => _useSurfaces;
            // This setter does not touch _useAxis, so both flags can end up true or both false;
            // BindingMode then reports the surface label in the first case and the axis label in
            // the second.
            set
            {
                _useSurfaces = value;
                Changed();
                Changed(nameof(BindingMode));
            }
        }

        public bool UseAxis
        {
            get => _useAxis;
            set
            {
                _useAxis = value;
                Changed();
                Changed(nameof(BindingMode));
            }
        }

        public string BindingMode
        {
            get => UseSurfaces ? BindingModeSurface : BindingModeAxis;
            set
            {
                var surface = string.Equals(value, BindingModeSurface, StringComparison.Ordinal);
                // Events fire only when a flag actually changes; assigning BindingModeSurface
                // while already in surface mode raises nothing.
                if (_useSurfaces != surface || _useAxis != !surface)
                {
                    _useSurfaces = surface;
                    _useAxis = !surface;
                    Changed();
                    Changed(nameof(UseSurfaces));
                    Changed(nameof(UseAxis));
                }
            }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so a bare Changed() inside
        /// Enabled raises for Enabled.
        /// </summary>
        private void Changed([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

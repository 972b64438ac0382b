/*
 * Holds one editable room row with a temperature, an infiltration coefficient and two switches,
 * raising PropertyChanged only for the switches. Turning UseInfiltration on through its setter
 * also turns UseInternalGains on, unless the _syncing flag is set. Create writes the switch
 * backing fields directly, so building a row raises no events and does not apply that link, which
 * lets a row start with infiltration on and gains off. RoomName, Temperature and
 * InfiltrationCoefficient are plain properties with no change events.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalteVio.Model
{
    public class RoomTemperatureRow : INotifyPropertyChanged
    {
        public string RoomName { get; set; }
        public double Temperature { get; set; }
        /// <summary>
        /// Defaults to 1.0 for rows built with new; Create overwrites it.
        /// </summary>
        public double InfiltrationCoefficient { get; set; } = 1.0;

        /// <summary>
        /// While true, the UseInfiltration setter does not force UseInternalGains on.
        /// </summary>
        private bool _syncing;

        public event PropertyChangedEventHandler PropertyChanged;

        public static RoomTemperatureRow Create(
            string roomName, double temperature, bool useInfiltration,
            double infiltrationCoefficient, bool useInternalGains)
        {
            var row = new RoomTemperatureRow();
            row.RoomName = roomName;
            row.Temperature = temperature;
            row.InfiltrationCoefficient = infiltrationCoefficient;
            row._syncing = true;
            row._useInfiltration = useInfiltration;
            row._useInternalGains = useInternalGains;
            row._syncing = false;
            return row;
        }

        private bool _useInfiltration = true;
        public bool UseInfiltration
        {
            get { return _useInfiltration; }
            set
            {
                // An equal value returns early, so no event fires and the link below does not run
                // again.
                if (_useInfiltration == value) return;
                _useInfiltration = value;
                OnPropertyChanged();
                // Switching infiltration off leaves internal gains as they are; only switching it
                // on pulls gains on, after infiltration's own event has fired.
                if (value && !_syncing)
                    UseInternalGains = true;
            }
        }

        private bool _useInternalGains = true;
        public bool UseInternalGains
        {
            get { return _useInternalGains; }
            set
            {
                if (_useInternalGains == value) return;
                _useInternalGains = value;
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(
                this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

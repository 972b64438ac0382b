/*
 * Stores one room type's temperature and its infiltration and heat-gain switches as plain
 * properties.
 */
namespace RalteVio.Model
{
    public class RoomTemperatureSettings
    {
        public string RoomType { get; set; }
        public double Temperature { get; set; }
        public bool UseInfiltration { get; set; }
        public bool UseHeatGains { get; set; }
    }
}

/*
 * Serializable display and level-matching settings for the AR/KJ comparison. It holds two RGB
 * colours, a surface transparency, level tolerances and a default storey height in millimetres,
 * and a template source path. The defaults give AR the colour (0, 120, 255) and KJ (255, 0, 0),
 * since byte components without an initializer are 0.
 */
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    /// <summary>Визуальные настройки сравнения AR/KJ.</summary>
    [DataContract]
    public class ArKjVisualSettings
    {
        [DataMember]
        public byte ArColorR { get; set; }

        [DataMember]
        public byte ArColorG { get; set; } = 120;

        [DataMember]
        public byte ArColorB { get; set; } = 255;

        [DataMember]
        public byte KjColorR { get; set; } = 255;

        [DataMember]
        public byte KjColorG { get; set; }

        [DataMember]
        public byte KjColorB { get; set; }

        [DataMember]
        public int SurfaceTransparency { get; set; } = 40;

        [DataMember]
        public double LevelBottomToleranceMm { get; set; } = 300;

        [DataMember]
        public double LevelTopToleranceMm { get; set; } = 300;

        [DataMember]
        public double DefaultStoreyHeightMm { get; set; } = 3600;

        [DataMember]
        public string ViewTemplateSourcePath { get; set; } = "";
    }
}

/*
 * Holds one room's heat-loss result: envelope, infiltration and internal-gain figures in watts,
 * raw and rounded totals, envelope items, source and output level names, and typical-floor
 * grouping data.
 */
using System.Collections.Generic;

namespace RalteVio.Model
{
    public class RoomCalculationResultDto
    {
        public RoomDto Room { get; set; }
        public double EnvelopeHeatLossW { get; set; }
        public double InfiltrationHeatLossW { get; set; }
        public double InternalGainsW { get; set; }
        public double TotalHeatLossRawW { get; set; }
        public double TotalHeatLossRoundedW { get; set; }
        public List<EnvelopeItemDto> EnvelopeItems { get; set; } = new List<EnvelopeItemDto>();
        public string SourceLevelName { get; set; }
        public string OutputLevelName { get; set; }
        public bool IsTypicalFloorGroup { get; set; }
        /// <summary>
        /// Defaults to 1, so a room outside a typical group counts once.
        /// </summary>
        public int TypicalMultiplier { get; set; } = 1;
        public string TypicalGroupName { get; set; }
        public List<string> TypicalLevelNames { get; set; } = new List<string>();
    }
}

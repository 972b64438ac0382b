namespace RalteVio.Model
{
    /// <summary>One envelope element of a room's heat-loss result.</summary>
    public class EnvelopeItemDto
    {
    }
}

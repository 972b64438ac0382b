namespace RalteVio.Model
{
    /// <summary>Base of the link visibility dialog's pick-list entries.</summary>
    internal abstract class LinkVisibilityPickItem
    {
    }
}

/*
 * Lists three template actions as an internal enum, valued 0 to 2.
 */
namespace RalteVio.Model
{
    internal enum LinkVisibilityTemplateAction
    {
        Unlock,
        ApplyToTemplate,
        SkipLocked
    }
}

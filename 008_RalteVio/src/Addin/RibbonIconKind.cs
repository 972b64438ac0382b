/*
 * Lists ribbon icon kinds as an internal enum. Members take implicit values 0 through 18 in
 * declaration order, so inserting one shifts every value after it.
 */
namespace RalteVio.Addin
{
    internal enum RibbonIconKind
    {
        About,
        Activation,
        HeatLoss,
        SpotElevations,
        AlignViews,
        Dimensions,
        Duplicates,
        SheetRenumber,
        Worksets,
        PdfDwg,
        RvtNwc,
        TaskCreate,
        TaskStatus,
        RevitSettings,
        ArKjVisual,
        ArKjReport,
        Openings,
        MultiConnect,
        LinkVisibility
    }
}

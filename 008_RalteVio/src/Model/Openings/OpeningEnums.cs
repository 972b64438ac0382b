namespace RalteVio.Model.Openings
{
    /// <summary>
    /// Shared coordinates are the zero default; project base point must be chosen explicitly.
    /// </summary>
    public enum OpeningCoordinateMode
    {
        SharedCoordinates = 0,
        ProjectBasePoint
    }

    public enum OpeningDimensionMode
    {
        NearestEdge = 0,
        BothEdges,
        // OpeningMarkingService dimensions to the opening's face, as for a round one; the window offers only
        // the two above.
        MonolithicFace
    }

    public enum OpeningViewScope
    {
        ActiveView = 0,
        SelectedViews
    }
}

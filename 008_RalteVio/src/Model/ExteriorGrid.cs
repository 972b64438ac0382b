/*
 * A plan-view raster of ExteriorCellState flags: cell (ix, iy) covers X from MinX + ix·Cell up to
 * the next multiple and Y likewise, and Cells must be sized [Columns, Rows] with X first. Points
 * map to cells by flooring; Z is ignored.
 */
using Autodesk.Revit.DB;
using System;

namespace RalteVio.Model
{
    internal class ExteriorGrid
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double Cell { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }
        public ExteriorCellState[,] Cells { get; set; }

        /// <summary>
        /// Points outside the grid count as exterior; inside, a cell qualifies if flagged Exterior
        /// or OpenVoid.
        /// </summary>
        public bool IsExteriorPoint(XYZ point)
        {
            if (!TryIndex(point, out int ix, out int iy))
            {
                return true;
            }

            ExteriorCellState state = Cells[ix, iy];
            return state.HasFlag(ExteriorCellState.Exterior)
                || state.HasFlag(ExteriorCellState.OpenVoid);
        }

        /// <summary>
        /// Unlike IsExteriorPoint, a point outside the grid is never a room point.
        /// </summary>
        public bool IsRoomPoint(XYZ point)
        {
            return TryIndex(point, out int ix, out int iy)
                && Cells[ix, iy].HasFlag(ExteriorCellState.Room);
        }

        public bool TryIndex(XYZ point, out int ix, out int iy)
        {
            // Floor keeps negatives out of range: with MinX 0 and Cell 2, X 5 gives 2, while X
            // -0.1 gives -1 and fails the bounds check.
            ix = (int)Math.Floor((point.X - MinX) / Cell);
            iy = (int)Math.Floor((point.Y - MinY) / Cell);
            return ix >= 0 && ix < Columns && iy >= 0 && iy < Rows;
        }

        /// <summary>
        /// Returns the cell's midpoint at Z 0, the inverse of TryIndex for that cell.
        /// </summary>
        public XYZ Center(int ix, int iy)
        {
            return new XYZ(
                MinX + ((ix + 0.5) * Cell),
                MinY + ((iy + 0.5) * Cell),
                0);
        }
    }
}

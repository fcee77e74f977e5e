// Stand-in for the TalviMex Studio host (not part of this project): drawing helpers.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TalviMex.Drawing
{
    public static class RoundedRectangle
    {
        [Flags]
        public enum RectangleCorners { None = 0, TopLeft = 1, TopRight = 2, BottomLeft = 4, BottomRight = 8, All = 15 }

        /// <summary>The outline of the rectangle with the given corners rounded by radius.</summary>
        public static GraphicsPath Create(Rectangle r, int radius, RectangleCorners corners)
        {
            GraphicsPath path = new GraphicsPath();
            int d = 2 * radius;
            Action<RectangleCorners, int, int, float, Point, Point> corner = (c, x, y, angle, from, to) =>
            {
                if ((corners & c) != 0) path.AddArc(x, y, d, d, angle, 90);
                else path.AddLine(from, to);
            };
            corner(RectangleCorners.TopLeft, r.Left, r.Top, 180, new Point(r.Left, r.Top), new Point(r.Left, r.Top));
            corner(RectangleCorners.TopRight, r.Right - d, r.Top, 270, new Point(r.Right, r.Top), new Point(r.Right, r.Top));
            corner(RectangleCorners.BottomRight, r.Right - d, r.Bottom - d, 0, new Point(r.Right, r.Bottom), new Point(r.Right, r.Bottom));
            corner(RectangleCorners.BottomLeft, r.Left, r.Bottom - d, 90, new Point(r.Left, r.Bottom), new Point(r.Left, r.Bottom));
            path.CloseFigure();
            return path;
        }
    }
}

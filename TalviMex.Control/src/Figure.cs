/*
 * Holds one drawable path of a shape: its vertices, the pen for its lines and an optional fill
 * brush. While no vertices are stored, Points returns a fresh red-penned placeholder of the unit
 * square with both diagonals, and Pen returns a new red pen.
 */
using System.Drawing;

namespace TalviMex.Control
{
    public class Figure
    {
        private Vertex[] points;
        private Pen pen;

        public Vertex[] Points
        {
            get { if (points.Length > 0)return points; return new Vertex[] { new Vertex(0, 0), new Vertex(1, 0), new Vertex(1, 1), new Vertex(0, 1), new Vertex(0, 0), new Vertex(1, 1), new Vertex(0, 1), new Vertex(1, 0) }; }
            set { points = value; }
        }
        public Pen Pen
        {
            get { if (points.Length > 0)return pen; return new Pen(Color.Red); }
            set { pen = value; }
        }
        public System.Drawing.Brush Brush { get; set; }
        public Figure()
        {
            Points = new Vertex[0];
            Pen = new Pen(Color.Blue);
            Brush = null;
        }
    }
}

/*
 * Vertex is one point of a figure, and Shape.Compile rewrites its coordinates into 0..1.
 * VertexText adds a text label. Its constructor strips one surrounding pair of double quotes, and
 * FontHeight, TextColor and Angle start at float.MinValue, Color.Empty and 0 until set.
 */
using System;
using System.Drawing;

namespace TalviMex.Control
{
    public class Vertex
    {
        public double X;
        public double Y;

        public Vertex(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
    public class VertexText: Vertex
    {
        public string Text;
        public float FontHeight;
        public float Angle;
        public Color TextColor;
        public VertexText(double x, double y, string text)
            : base(x, y)
        {
            FontHeight = float.MinValue;
            TextColor = Color.Empty;
            Angle = 0;
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
                text = text.Substring(1, text.Length - 2);
            Text=text;
        }
    }
}

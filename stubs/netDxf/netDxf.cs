// Stand-in for the netDxf library (not served here): the members that the modeller's DXF export calls. It
// writes a DXF file with its layers, text styles, polylines and texts.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;

namespace netDxf
{
    public struct Vector2f
    {
        public float X, Y;
        public Vector2f(float x, float y) { X = x; Y = y; }
    }

    public struct Vector3f
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public enum TextAlignment { BaselineLeft, MiddleCenter }

    /// <summary>An AutoCAD Color Index: the nearest of the standard colours 1 to 9.</summary>
    public class AciColor
    {
        static readonly Color[] Standard = { Color.Red, Color.Yellow, Color.Lime, Color.Cyan, Color.Blue, Color.Magenta, Color.White, Color.FromArgb(128, 128, 128), Color.FromArgb(192, 192, 192) };
        public static readonly AciColor Default = new AciColor(7);
        public readonly short Index;

        AciColor(short index) { Index = index; }

        /// <summary>
        /// This stub picks among only these nine candidates, whereas netDxf matches a colour
        /// against its whole palette of indexes 1 to 255.
        /// </summary>
        public AciColor(Color color)
        {
            Func<Color, int> distance = c => (c.R - color.R) * (c.R - color.R) + (c.G - color.G) * (c.G - color.G) + (c.B - color.B) * (c.B - color.B);
            Index = (short)(Array.IndexOf(Standard, Standard.OrderBy(distance).First()) + 1);
        }
    }

    public class DxfDocument
    {
        readonly List<EntityObject> entities = new List<EntityObject>();

        public void AddEntity(EntityObject entity) { entities.Add(entity); }

        /// <summary>
        /// This stub writes a minimal file: only $ACADVER in the header, the LAYER and STYLE
        /// tables, and the entities. It has no handles and no BLOCKS or OBJECTS sections, whereas
        /// netDxf writes the complete sections.
        /// </summary>
        public void Save(string file, DxfVersion version)
        {
            using (StreamWriter w = new StreamWriter(file))
            {
                Action<int, object> code = (c, v) => w.Write("{0,3}\r\n{1}\r\n", c, Convert.ToString(v, CultureInfo.InvariantCulture));
                code(0, "SECTION"); code(2, "HEADER"); code(9, "$ACADVER"); code(1, version == DxfVersion.AutoCad2000 ? "AC1015" : "AC1009"); code(0, "ENDSEC");
                code(0, "SECTION"); code(2, "TABLES");
                List<Layer> layers = entities.Select(e => e.Layer).Distinct().ToList();
                code(0, "TABLE"); code(2, "LAYER"); code(70, layers.Count);
                foreach (Layer l in layers) { code(0, "LAYER"); code(2, l.Name); code(70, 0); code(62, 7); code(6, "CONTINUOUS"); }
                code(0, "ENDTAB");
                List<TextStyle> styles = entities.OfType<Text>().Select(t => t.Style).Distinct().ToList();
                code(0, "TABLE"); code(2, "STYLE"); code(70, styles.Count);
                foreach (TextStyle s in styles) { code(0, "STYLE"); code(2, s.Name); code(70, 0); code(40, 0); code(41, 1); code(3, s.Font); }
                code(0, "ENDTAB"); code(0, "ENDSEC");
                code(0, "SECTION"); code(2, "ENTITIES");
                foreach (EntityObject e in entities) e.Write(code);
                code(0, "ENDSEC"); code(0, "EOF");
            }
        }
    }
}

namespace netDxf.Header
{
    public enum DxfVersion { AutoCad12, AutoCad2000 }
}

namespace netDxf.Tables
{
    public class Layer
    {
        public readonly string Name;
        public Layer(string name) { Name = name; }
    }

    public class TextStyle
    {
        public readonly string Name, Font;
        public TextStyle(string name, string font) { Name = name; Font = font; }
    }
}

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        public Layer Layer = new Layer("0");
        public AciColor Color = AciColor.Default;

        internal abstract void Write(Action<int, object> code);

        protected void Common(Action<int, object> code, string type)
        {
            code(0, type);
            code(8, Layer.Name);
            code(62, Color.Index);
        }
    }

    public class PolylineVertex
    {
        public Vector2f Location;
        public PolylineVertex(Vector2f location) { Location = location; }
    }

    public class Polyline : EntityObject
    {
        public readonly List<PolylineVertex> Vertexes;
        public readonly bool IsClosed;
        public float Thickness;

        public Polyline(List<PolylineVertex> vertexes, bool isClosed) { Vertexes = vertexes; IsClosed = isClosed; }

        internal override void Write(Action<int, object> code)
        {
            Common(code, "LWPOLYLINE");
            code(90, Vertexes.Count);
            code(70, IsClosed ? 1 : 0);
            code(39, Thickness);
            foreach (PolylineVertex v in Vertexes) { code(10, v.Location.X); code(20, v.Location.Y); }
        }
    }

    public class Text : EntityObject
    {
        public readonly string Value;
        public readonly Vector3f BasePoint;
        public readonly float Height;
        public readonly TextStyle Style;
        public float Rotation;
        public TextAlignment Alignment;

        public Text(string value, Vector3f basePoint, float height, TextStyle style) { Value = value; BasePoint = basePoint; Height = height; Style = style; }

        internal override void Write(Action<int, object> code)
        {
            Common(code, "TEXT");
            code(10, BasePoint.X); code(20, BasePoint.Y); code(30, BasePoint.Z);
            code(40, Height);
            code(1, Value);
            code(50, Rotation);
            code(7, Style.Name);
            if (Alignment == TextAlignment.MiddleCenter)
            {
                code(72, 1); code(11, BasePoint.X); code(21, BasePoint.Y); code(31, BasePoint.Z); code(73, 2);
            }
        }
    }
}

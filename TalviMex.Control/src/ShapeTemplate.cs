/*
 * Wraps a template's Shape. Whenever the stored shape is null or has no terms, the getter returns
 * the single static ExceptionPoints shape instead, which is then shared by all such templates.
 */
using TalviMex.Manager;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;

namespace TalviMex.Control
{
    public class ShapeTemplate
    {
        private Shape shape;
        public static Shape ExceptionPoints = new Shape();
        public Shape Shape
        {
            get { 
                if (shape != null && shape.Terms.Length > 0)
                    return shape;
                return ShapeTemplate.ExceptionPoints; 
            }
            set { shape = value; }
        }

        public ShapeTemplate()
        {
            Shape = new Shape();
        }

    }
}

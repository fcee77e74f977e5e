using TalviMex.Math.Symbolic;
using TalviMex.Math.Numeric;

namespace TalviMex.Control
{
    public class ParamValue
    {
        public TNumber Value { get; set; }
        public MItem Units { get; set; }
        public int SelectedUnitIndex;

        public ParamValue(TNumber Value, MItem Units)
        {
            this.Value = Value;
            this.Units = Units;
            SelectedUnitIndex = -1;
        }

        public TNumber ToValue()
        {
            TNumber res = new TNumber();
            res.obj.Units = Units;
            return Value * res;
        }

        public double ToDouble()
        {
            return Value.obj.ToDouble();
        }
    }
}

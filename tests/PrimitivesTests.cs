/*
 * Checks built-in functions by evaluating each call on a sheet whose first line defines list, then
 * comparing the shown result text. Wrong calls must give the expected error text, while a later
 * line on the same sheet still evaluates. Matrices print their elements followed by the row and
 * column counts, so Ones(2, 3) gives six ones, then 2, 3.
 */
using Xunit;

public class PrimitivesTests
{
    [Theory]
    [InlineData("perc(25)", "0.25")]
    [InlineData("permil(25)", "0.025")]
    [InlineData("Ones(2, 3)", "mat(1, 1, 1, 1, 1, 1, 2, 3)")]
    [InlineData("Ones(3)", "mat(1, 1, 1, 3, 1)")]
    [InlineData("Zeros(2, 2)", "mat(0, 0, 0, 0, 2, 2)")]
    [InlineData("Zeros(2)", "mat(0, 0, 2, 1)")]
    [InlineData("sys2mat(sys(1, 2, 3, 3, 1))", "mat(1, 2, 3, 3, 1)")]
    [InlineData("sys2mat(sys(x, 4, 2, 1))", "mat(x, 4, 2, 1)")]
    [InlineData("norme(mat(3, 4, 2, 1))", "5")]
    [InlineData("norme(-7)", "7")]
    [InlineData("eOoM(12345)", "4")]
    [InlineData("eOoM(700)", "3")]
    [InlineData("eOoM(0.004)", "-2")]
    [InlineData("eOoM(0)", "-∞")]
    [InlineData("eOoM(1200*'mm)", "0")]
    [InlineData("eOoM.10(12345)", "10000")]
    [InlineData("OoM(700)", "2")]
    [InlineData("OoM(0.004)", "-3")]
    [InlineData("OoM.10(700)", "100")]
    [InlineData("strsplit(\"a,,b\", \",\")", "mat(\"a\", \"\", \"b\", 3, 1)")]
    [InlineData("strjoin(\"-\", strsplit(\"a,b,c\", \",\"))", "\"a-b-c\"")]
    [InlineData("strjoin(\"-\", list)", "\"a-b-c\"")]
    [InlineData("strtolower(\"AbC\")", "\"abc\"")]
    [InlineData("strtoupper(\"AbC\")", "\"ABC\"")]
    public void EachPrimitiveEvaluates(string call, string expected)
    {
        // list is defined on the line before each call, so the strjoin case can pass a variable
        // instead of a literal.
        Assert.Equal(expected, Sheet.Eval("list := strsplit(\"a,b,c\", \",\")", call + " ="));
    }

    [Theory]
    [InlineData("strjoin(1, strsplit(\"a,b\", \",\"))", "Error: IllegalArgument")]
    [InlineData("strjoin(\"-\", mat(\"a\", 1, 2, 1))", "Error: IllegalArgument")]
    [InlineData("strsplit(1, \",\")", "Error: IllegalArgument")]
    [InlineData("Ones(1, 2, 3)", "Error: UndefinedFunction: no function Ones with 3 arguments")]
    public void WrongArgumentsAreErrorsAndTheSheetGoesOn(string call, string error)
    {
        Assert.Equal(error, Sheet.Eval(call + " ="));
        // A failing line does not stop the sheet: perc(25) placed after it still yields 0.25.
        Assert.Equal("0.25", Sheet.Eval(call + " =", "perc(25) ="));
    }
}

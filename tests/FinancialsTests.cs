/*
 * Checks the financial functions by evaluating each call on a small worksheet that first defines
 * flows, r, nper, pv and per, then parsing the value shown after "=". Two facts check that a wrong
 * argument count or an undefined variable shows an error text instead.
 */
using System;
using System.Globalization;
using Xunit;

public class FinancialsTests
{
    /// <summary>
    /// The expected values follow the usual formulas. fv(0.1, 2, 100) is 100 × 1.1² = 121. With 12
    /// periods a year it is 100 × 1.01¹² = 112.6825. fva gives 100 × (1.1² − 1) / 0.1 = 210. npv's
    /// 200 is 100 + 110 / 1.1, so the first flow counts at time zero.
    /// </summary>
    [Theory]
    [InlineData("fv(0.1, 2, 100)", 121)]
    [InlineData("fv(0.12, 1, 100, 12)", 112.6825)]
    [InlineData("pv(0.1, 2, 121)", 100)]
    [InlineData("pv(0.12, 1, 112.682503013197, 12)", 100)]
    [InlineData("fva(0.1, 2, 100)", 210)]
    [InlineData("fvc(0.1, mat(100, 100, 2, 1))", 210)]
    [InlineData("npv(0.1, mat(100, 110, 2, 1))", 200)]
    [InlineData("npv(0.1, flows)", 200)]
    [InlineData("pmt(0.01, 12, 1000)", 88.8488)]
    [InlineData("cnper(0.1, 1, 2)", 7.2725)]
    [InlineData("crate(10, 1, 2)", 0.071773)]
    [InlineData("bal(r, nper, pv, per)", 514.9211)]
    [InlineData("cumint(r, nper, pv, per)", 48.0138)]
    [InlineData("cumprn(r, nper, pv, per)", 485.0789)]
    [InlineData("prnpmt(r, nper, pv, per)", 82.8709)]
    [InlineData("intpmt(r, nper, pv, per)", 5.9779)]
    public void EachFormEvaluates(string call, double expected)
    {
        string shown = Sheet.Eval("flows := mat(100, 110, 2, 1)", "r := 0.01", "nper := 12", "pv := 1000", "per := 6", call + " =");
        double value = double.Parse(shown, CultureInfo.InvariantCulture);
        // The last argument is a count of decimal places: six for values under 1, such as crate's
        // 0.071773, and four otherwise.
        Assert.Equal(expected, value, expected < 1 ? 6 : 4);
    }

    [Fact]
    public void AnUnhandledArgumentCountIsAnErrorAndTheSheetGoesOn()
    {
        Assert.Contains("no function fv with 2 arguments", Sheet.Eval("fv(0.1, 2) ="));
        Assert.Equal("121", Sheet.Eval("fv(0.1, 2) =", "fv(0.1, 2, 100) ="));
    }

    [Fact]
    public void AnUndefinedVariableIsAnError()
    {
        Assert.Equal("Error: UndefinedValue: rate", Sheet.Eval("npv(rate, mat(100, 110, 2, 1)) ="));
    }
}

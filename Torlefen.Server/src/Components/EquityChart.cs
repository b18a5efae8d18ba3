using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Torlefen.Core;

namespace Torlefen.Server.Components;

/// <summary>The equity curve: the Torlefen book as a line over a shaded area
/// and a second line for the passive holding, drawn as SVG rather than by a
/// charting library, which would add a dependency and still need a fallback
/// table for a screen reader.
///
/// The plot is stretched to the whole box and the labels are drawn as HTML
/// at the point they describe, positioned in percent of its height.</summary>
public class EquityChart : ComponentBase
{
    /// <summary>
    /// The viewBox is this many units on both axes, so a coordinate divided by ten is a percentage
    /// of the plot.
    /// </summary>
    private const double Size = 1000;

    [Inject] private ShellData Shell { get; set; } = null!;

    [Parameter, EditorRequired] public IReadOnlyList<EquityPoint> Points { get; set; } = Array.Empty<EquityPoint>();
    [Parameter] public string Currency { get; set; } = "EUR";
    [Parameter] public string Label { get; set; } = "Patrimonio nel tempo, con il bot e senza";
    [Parameter] public string EquityLabel { get; set; } = "Con Torlefen";
    [Parameter] public string BenchmarkLabel { get; set; } = "Senza bot: Bitcoin e S&P 500 comprati e tenuti";
    [Parameter] public string EquityColumn { get; set; } = "Con il bot";
    [Parameter] public string BenchmarkColumn { get; set; } = "Senza bot";

    /// <summary>Set when the points are already in the currency to display;
    /// otherwise every amount goes through the shell's conversion.</summary>
    [Parameter] public bool Native { get; set; }

    private decimal Value(decimal amount) => Native ? amount : Shell.Convert(amount, Currency);
    private string Text(decimal amount, int decimals = 2) => Native
        ? Format.Money(amount, Currency, false, decimals)
        : Shell.Money(amount, Currency, false, decimals);

    /// <summary>
    /// Indices are spread evenly across the width: five points land at 0, 250, 500, 750 and 1000.
    /// </summary>
    private double X(int index) => index * Size / (Points.Count - 1);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With fewer than two points nothing is drawn, since X would divide by zero.
        if (Points.Count < 2)
        {
            return;
        }

        var equity = Points.Select(p => Value(p.Equity)).ToList();
        // Missing benchmarks stay as nulls so each index still matches its equity sample and its X
        // position.
        var bench = Points.Select(p => p.Benchmark is { } b ? (decimal?)Value(b) : null).ToList();

        // One scale for both lines, so a flat holding can sit above or below
        // the book instead of being made up to match it.
        var all = equity.Concat(bench.OfType<decimal>()).ToList();
        // Scale always returns hi above lo, so Y never divides by zero.
        var (lo, hi, step) = Scale(all.Min(), all.Max());

        // Expressed in viewBox units; the HTML labels divide by ten to get
        // the same place as a percentage of the plot.
        double Y(decimal v) => (double)((hi - v) / (hi - lo)) * Size;

        string Join(IEnumerable<(int Index, decimal Amount)> points) =>
            string.Join(" ", points.Select(p => $"{Fmt(X(p.Index))},{Fmt(Y(p.Amount))}"));

        var equityPoints = Join(equity.Select((v, i) => (i, v)));

        // A series starts where its own dots do. A holding that exists only
        // at the last sample is right to say so: there is nothing before it
        // to claim was benchmarked.
        var benchChart = Join(bench
            .Select((v, i) => (i, v))
            .Where(p => p.v is not null)
            .Select(p => (p.i, p.v!.Value)));

        var last = equity[^1];

        builder.OpenElement(0, "figure");
        builder.AddAttribute(1, "class", "chart");
        builder.AddAttribute(2, "aria-label", Label);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "chart-box");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "chart-axis");
        builder.AddAttribute(7, "aria-hidden", "true");
        // Decimal steps add up exactly, so the last row lands on hi itself.
        for (var v = lo; v <= hi; v += step)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "style", "top:" + Pct(Y(v) / 10));
            builder.AddContent(10, Format.Number(v, 0, false));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "chart-plot");

        builder.OpenElement(13, "svg");
        builder.AddAttribute(14, "viewBox", "0 0 1000 1000");
        // The plot stretches to fill the box. non-scaling-stroke keeps line widths from stretching
        // along with it.
        builder.AddAttribute(15, "preserveAspectRatio", "none");
        builder.AddAttribute(16, "aria-hidden", "true");
        builder.AddAttribute(17, "focusable", "false");
        for (var v = lo; v <= hi; v += step)
        {
            var y = Fmt(Y(v));
            builder.OpenElement(18, "line");
            builder.AddAttribute(19, "class", "grid");
            builder.AddAttribute(20, "x1", "0");
            builder.AddAttribute(21, "x2", "1000");
            builder.AddAttribute(22, "y1", y);
            builder.AddAttribute(23, "y2", y);
            builder.AddAttribute(24, "vector-effect", "non-scaling-stroke");
            builder.CloseElement();
        }

        builder.OpenElement(25, "polygon");
        builder.AddAttribute(26, "class", "area");
        // The corners at the bottom close the area down to lo. Drawn first, it sits under both
        // lines, and the equity line is drawn last, on top.
        builder.AddAttribute(27, "points", "0,1000 " + equityPoints + " 1000,1000");
        builder.CloseElement();

        // The line and its legend key appear only when at least one benchmark exists.
        if (benchChart.Length > 0)
        {
            builder.OpenElement(28, "polyline");
            builder.AddAttribute(29, "class", "bench");
            builder.AddAttribute(30, "points", benchChart);
            builder.AddAttribute(31, "vector-effect", "non-scaling-stroke");
            builder.CloseElement();
        }

        builder.OpenElement(32, "polyline");
        builder.AddAttribute(33, "class", "equity");
        builder.AddAttribute(34, "points", equityPoints);
        builder.AddAttribute(35, "vector-effect", "non-scaling-stroke");
        builder.CloseElement();
        builder.CloseElement();

        // End marks need a benchmark at the last sample.
        if (bench[^1] is { } endBench)
        {
            var endY = Y(last);
            var endBenchY = Y(endBench);

            // Two end labels closer than 7 % of the height would overstrike,
            // so the holding's label is moved that far from the book's, on
            // its own side of it.
            var labelTop = Math.Abs(endY - endBenchY) / 10 < 7
                ? endY / 10 + (endBenchY >= endY ? 7 : -7)
                : endBenchY / 10;

            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "end-dot bench-dot");
            builder.AddAttribute(38, "style", "left:100%;top:" + Pct(endBenchY / 10));
            builder.CloseElement();

            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "end-label bench-label");
            builder.AddAttribute(41, "style", "top:" + Pct(labelTop));
            // This passes the raw amount, because Text converts on its own; the converted value
            // would be converted twice.
            builder.AddContent(42, Text(Points[Points.Count - 1].Benchmark!.Value, 0));
            builder.CloseElement();
        }

        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "end-dot");
        builder.AddAttribute(45, "style", "left:100%;top:" + Pct(Y(last) / 10));
        builder.CloseElement();

        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "end-label");
        builder.AddAttribute(48, "style", "top:" + Pct(Y(last) / 10));
        builder.AddContent(49, Text(Points[Points.Count - 1].Equity, 0));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(50, "figcaption");
        builder.AddAttribute(51, "class", "legend");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "key key-equity");
        builder.AddContent(54, EquityLabel);
        builder.CloseElement();
        if (benchChart.Length > 0)
        {
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "key key-bench");
            builder.AddContent(57, BenchmarkLabel);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(58, "details");
        builder.AddAttribute(59, "class", "chart-table");
        builder.AddMarkupContent(60, "<summary>Vedi i numeri in una tabella</summary>");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "table-wrap");
        builder.OpenElement(63, "table");
        builder.AddAttribute(64, "class", "table");

        builder.OpenElement(65, "thead");
        builder.OpenElement(66, "tr");
        builder.AddMarkupContent(67, "<th scope=\"col\">Giorno</th>");
        builder.OpenElement(68, "th");
        builder.AddAttribute(69, "scope", "col");
        builder.AddAttribute(70, "class", "num");
        builder.AddContent(71, EquityColumn);
        builder.CloseElement();
        builder.OpenElement(72, "th");
        builder.AddAttribute(73, "scope", "col");
        builder.AddAttribute(74, "class", "num");
        builder.AddContent(75, BenchmarkColumn);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(76, "tbody");
        // Rows run in reverse of Points, last sample first.
        foreach (var p in Points.AsEnumerable().Reverse())
        {
            builder.OpenElement(77, "tr");
            builder.OpenElement(78, "td");
            builder.AddContent(79, Format.LongDate(p.Day));
            builder.CloseElement();
            builder.OpenElement(80, "td");
            builder.AddAttribute(81, "class", "num");
            builder.AddContent(82, Text(p.Equity));
            builder.CloseElement();
            builder.OpenElement(83, "td");
            builder.AddAttribute(84, "class", "num");
            builder.AddContent(85, p.Benchmark is { } b ? Text(b) : "—");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in SVG coordinates whatever the
    /// server culture.
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static string Pct(double v) => v.ToString("0.###", CultureInfo.InvariantCulture) + "%";

    /// <summary>About four rows: the step is a quarter of the range rounded
    /// up to 1, 2, 2.5, 3, 5 or 10 times a power of ten, and the domain is
    /// widened to whole steps on both ends.</summary>
    internal static (decimal Lo, decimal Hi, decimal Step) Scale(decimal min, decimal max)
    {
        // Equal bounds get a width of one, so the logarithm below is defined.
        if (max <= min) max = min + 1;
        var raw = (double)(max - min) / 4;
        var power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        // Ten times the power always reaches raw, so First never runs out of candidates. Example:
        // from 980 to 1130, raw is 37.5 and the step is 50, giving 950 to 1150 in four rows.
        var step = (decimal)new[] { 1d, 2d, 2.5, 3, 5, 10 }
            .Select(m => m * power)
            .First(s => s >= raw);

        var lo = Math.Floor(min / step) * step;
        var hi = Math.Ceiling(max / step) * step;
        return (lo, hi == lo ? lo + step : hi, step);
    }
}

/*
 * Renders one session summary as a PNG share card with SkiaSharp and returns the path of the
 * written file. Render takes the pixel size from the format and uses the given template or one
 * chosen from the summary's scores. It then draws onto an in-memory bitmap through Draw and
 * encodes the result to disk. Draw paints from back to front: gradient background, two translucent
 * circles, header, a headline block set by the template, a stats panel, then the footer, with
 * DrawText placing each string.
 */
using SkiaSharp;
using TiltTrace.Core;

namespace TiltTrace.Infrastructure;

public sealed class ShareCardRenderer
{
    public string Render(SessionSummary summary, string outputDirectory, ShareCardFormat format = ShareCardFormat.Landscape, ShareCardTemplate? template = null)
    {
        // Creating the folder first keeps File.Open from failing when the output directory does
        // not exist yet.
        Directory.CreateDirectory(outputDirectory);
        // Landscape gives 1200x675, and every other format falls through to 1080x1920 portrait.
        var width = format == ShareCardFormat.Landscape ? 1200 : 1080;
        var height = format == ShareCardFormat.Landscape ? 675 : 1920;
        var chosenTemplate = template ?? ChooseTemplate(summary);

        // The name holds the session id, template and size, so different cards for one session sit
        // side by side. Re-rendering the same combination replaces the file, because
        // FileMode.Create truncates it.
        var path = Path.Combine(outputDirectory, $"TiltTrace-{summary.SessionId:N}-{chosenTemplate}-{(format == ShareCardFormat.Landscape ? "1200x675" : "1080x1920")}.png");

        using var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        Draw(canvas, width, height, summary, chosenTemplate);

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None);
        data.SaveTo(stream);
        return path;
    }

    /// <summary>
    /// The checks run in order, the thresholds are inclusive, and the first match wins. For
    /// example, ClutchScore 92 with TiltScore 80 gives ClutchPerformance, while ClutchScore 85,
    /// TiltScore 65 and LargestHrSpike 34 give HrSpike.
    /// </summary>
    private static ShareCardTemplate ChooseTemplate(SessionSummary summary)
    {
        if (summary.ClutchScore >= 90) return ShareCardTemplate.ClutchPerformance;
        if (summary.TiltScore >= 70) return ShareCardTemplate.TiltForensic;
        if (summary.LargestHrSpike >= 30) return ShareCardTemplate.HrSpike;
        return ShareCardTemplate.MatchSummary;
    }

    private static void Draw(SKCanvas canvas, int width, int height, SessionSummary summary, ShareCardTemplate template)
    {
        // Orientation comes from the canvas size rather than the format, and every coordinate and
        // font size below picks between a landscape value and a portrait value.
        var landscape = width > height;
        var margin = 72f;

        using var background = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, height), [SKColor.Parse("#070916"), SKColor.Parse("#11142B"), SKColor.Parse("#071B24")], null, SKShaderTileMode.Clamp) };
        canvas.DrawRect(0, 0, width, height, background);

        using var purple = new SKPaint { Color = SKColor.Parse("#7C5CFC").WithAlpha(60), IsAntialias = true };
        using var cyan = new SKPaint { Color = SKColor.Parse("#17D9D4").WithAlpha(30), IsAntialias = true };
        canvas.DrawCircle(width * 0.82f, height * 0.2f, landscape ? 240 : 360, purple);
        canvas.DrawCircle(width * 0.15f, height * 0.85f, landscape ? 200 : 420, cyan);

        DrawText(canvas, "TILTTRACE", margin, margin + 8, landscape ? 28 : 34, SKColor.Parse("#E8EBFF"), true);
        DrawText(canvas, "PERFORMANCE FORENSICS · ROCKET LEAGUE", margin, margin + (landscape ? 42 : 54), landscape ? 15 : 19, SKColor.Parse("#8990B6"), false);

        // The default arm covers MatchSummary and any other template value, showing the final
        // score with the match outcome as its label.
        var (scoreText, scoreLabel, subtitle) = template switch
        {
            ShareCardTemplate.ClutchPerformance => ($"{summary.ClutchScore}", "CLUTCH SCORE", "COMPOSED WHEN IT COUNTED"),
            ShareCardTemplate.TiltForensic => ($"{summary.TiltScore}", "TILT SCORE", "THE MOMENT COMPOSURE SHIFTED"),
            ShareCardTemplate.HrSpike => ($"+{summary.LargestHrSpike:0} BPM", "LARGEST EVENT REACTION", summary.LargestSpikeTrigger.ToUpperInvariant()),
            _ => ($"{summary.FinalScoreLocal} — {summary.FinalScoreOpponent}", summary.MatchOutcome.ToString().ToUpperInvariant(), "ONE MATCH. THREE SYNCHRONIZED SIGNALS.")
        };

        var scoreY = landscape ? 280f : 650f;
        DrawText(canvas, scoreLabel, margin, landscape ? 180 : 360, landscape ? 26 : 34, SKColor.Parse("#A9AFD2"), true);
        // The headline number is red for the tilt template and violet for all others.
        DrawText(canvas, scoreText, margin, scoreY, landscape ? 126 : 170, template == ShareCardTemplate.TiltForensic ? SKColor.Parse("#FF667A") : SKColor.Parse("#9E87FF"), true);
        DrawText(canvas, subtitle, margin, scoreY + (landscape ? 58 : 86), landscape ? 22 : 30, SKColor.Parse("#F6F7FF"), true);

        var panelY = landscape ? 440f : 1120f;
        using var panel = new SKPaint { Color = SKColor.Parse("#171A32").WithAlpha(220), IsAntialias = true };
        // In landscape, the three stats share one row at x = margin + 30, 43% and 70% of the
        // width. In portrait, they stack at 47, 112 and 177 below the panel top, so the panel is
        // 250 tall instead of 120.
        canvas.DrawRoundRect(new SKRect(margin, panelY, width - margin, panelY + (landscape ? 120 : 250)), 24, 24, panel);
        DrawText(canvas, $"PEAK HR  {summary.PeakHr} BPM", margin + 30, panelY + 47, landscape ? 20 : 28, SKColor.Parse("#17D9D4"), true);
        DrawText(canvas, $"RECOVERY  {summary.AvgRecoveryHalfLifeSec:0}s", landscape ? width * 0.43f : margin + 30, panelY + (landscape ? 47 : 112), landscape ? 20 : 28, SKColor.Parse("#E8EBFF"), true);
        DrawText(canvas, $"CHOKE WINDOWS  {summary.ChokeWindowsDetected}", landscape ? width * 0.7f : margin + 30, panelY + (landscape ? 47 : 177), landscape ? 20 : 28, SKColor.Parse("#FFB24A"), true);
        // The panel's last line shows the score, adds " · OT" when the match went to overtime, and
        // ends with the algorithm version.
        DrawText(canvas, $"{summary.FinalScoreLocal}–{summary.FinalScoreOpponent}{(summary.IsOvertime ? " · OT" : "")}  ·  {summary.AlgorithmVersion}", margin + 30, panelY + (landscape ? 88 : 224), landscape ? 15 : 19, SKColor.Parse("#8990B6"), false);

        DrawText(canvas, "Local-first analytics · Not a medical product", margin, height - (landscape ? 48 : 110), landscape ? 14 : 18, SKColor.Parse("#747A9B"), false);
        // This label sits at a fixed offset from the right margin, since the text width is never
        // measured.
        DrawText(canvas, "EXAMPLE STUDIO", width - margin - (landscape ? 120 : 150), height - (landscape ? 48 : 110), landscape ? 15 : 20, SKColor.Parse("#A9AFD2"), true);
    }

    private static void DrawText(SKCanvas canvas, string text, float x, float baseline, float size, SKColor color, bool bold)
    {
        // Each call creates and disposes its own font and paint, and x is the left edge of the
        // text with baseline as its y position.
        using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", bold ? SKFontStyle.Bold : SKFontStyle.Normal), size);
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        canvas.DrawText(text, x, baseline, SKTextAlign.Left, font, paint);
    }
}

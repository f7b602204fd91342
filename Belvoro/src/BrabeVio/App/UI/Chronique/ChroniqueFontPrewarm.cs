using System.Collections.Generic;
using System.Diagnostics;
using Godot;

namespace BrabeVio.App.UI.Chronique;

/// <summary>
/// Warms the Chronique fonts at every size the pages use, by measuring a broad sample
/// string per (font, size) pair, so those one-off glyph cache costs happen ahead of the
/// first visible screen switch. The work is spread across several frames so that it
/// isn't one new stall itself.
/// </summary>
internal static class ChroniqueFontPrewarm
{
    /// <summary>Broad coverage, so a later-rendered character can't miss the atlas.</summary>
    private const string Sample = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789ÉÈÊÀÂÎÔÛÇéèêàâîôûç —/·%:()[]+.,'";
    /// <summary>
    /// Each font is queued once per size here, so a size missing from this list is not warmed.
    /// </summary>
    private static readonly int[] Sizes = [9, 10, 11, 12, 13, 14, 15, 16, 18, 20, 25, 28, 46];
    private static readonly Queue<(Font Font, int Size)> Pending = new();
    private static bool _started;

    public static void Begin()
    {
        // Repeated calls are ignored, so the queue is filled only once per process.
        if (_started)
            return;
        _started = true;
        foreach (Font font in new[]
        {
            ChroniqueTheme.Body, ChroniqueTheme.BodySemiBold, ChroniqueTheme.BodyBold,
            ChroniqueTheme.BodyMedium, ChroniqueTheme.DisplayRegular, ChroniqueTheme.DisplaySemiBold,
            ChroniqueTheme.Display, ChroniqueTheme.Vt323
        })
        foreach (int size in Sizes)
            Pending.Enqueue((font, size));
    }

    /// <summary>Run one or more (font, size) warms until at least budgetMs of wall time has passed this call.</summary>
    public static void Pump(double budgetMs)
    {
        // Once the queue drains, calls return at once, so pumping every frame afterwards is cheap.
        if (Pending.Count == 0)
            return;
        var watch = Stopwatch.StartNew();
        // At least one pair is always warmed per call, even with a zero or negative budget, so the
        // queue always makes progress.
        do
        {
            (Font font, int size) = Pending.Dequeue();
            // The measured size is discarded; the call exists only for the glyph caching it
            // causes.
            font.GetStringSize(Sample, HorizontalAlignment.Left, fontSize: size);
        } while (Pending.Count > 0 && watch.Elapsed.TotalMilliseconds < budgetMs);
    }
}

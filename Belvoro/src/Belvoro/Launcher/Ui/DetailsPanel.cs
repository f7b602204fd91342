using Godot;
using BrabeVio.App.UI.Chronique;
using Belvoro.Launcher.Ui.Services;

namespace Belvoro.Launcher.Ui;

/// <summary>Rows of caption and value describing the transfer in progress, with its cancel button.</summary>
internal sealed partial class DetailsPanel : PanelContainer
{
    private const string Unmeasured = "—";
    private const long RateWindowMilliseconds = 250L;
    private const float SideMargin = 14f;
    private const float VerticalMargin = 6f;
    private const int RowSpacing = 3;
    private const float RowHeight = 20f;
    private const float CaptionWidth = 150f;

    private static readonly Vector2 CancelSize = new Vector2(130f, 26f);

    private long lastMeasureAt;
    private long lastBytesDone;
    private double smoothedRate;
    private readonly Label fileValue = new Label();
    private readonly Label filesValue = new Label();
    private readonly Label volumeValue = new Label();
    private readonly Label rateValue = new Label();
    private readonly Button cancel = new Button();

    public DetailsPanel()
    {
        AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateBox(ChroniqueTheme.Inset, ChroniqueTheme.BorderSoft, radius: ChroniqueTheme.InsetCornerRadius, borderWidth: 1, contentMargin: 0f));

        var body = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        body.AddThemeConstantOverride("margin_left", (int)SideMargin);
        body.AddThemeConstantOverride("margin_top", (int)VerticalMargin);
        body.AddThemeConstantOverride("margin_right", (int)SideMargin);
        body.AddThemeConstantOverride("margin_bottom", (int)VerticalMargin);
        AddChild(body);

        var rows = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        rows.AddThemeConstantOverride("separation", RowSpacing);
        body.AddChild(rows);

        AddRow(rows, "Fichier en cours", fileValue);
        AddRow(rows, "Fichiers", filesValue);
        AddRow(rows, "Volume", volumeValue);
        var rateRow = AddRow(rows, "Debit", rateValue);

        cancel.Text = "Annuler";
        cancel.CustomMinimumSize = CancelSize;
        cancel.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        cancel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Stays disabled until BeginOperation arms it.
        cancel.Disabled = true;
        ChroniqueTheme.StyleButton(cancel, primary: false, fontSize: 16, ChroniqueTheme.ButtonFormat.Compact);
        // The cancel button sits at the end of the rate row, because the value label expands and
        // fills the space before it.
        rateRow.AddChild(cancel);

        fileValue.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // The file row takes the mouse so its tooltip can show a name cut by the ellipsis.
        fileValue.MouseFilter = MouseFilterEnum.Pass;

        Clear();
    }

    /// <summary>The cancel button.</summary>
    public Button CancelButton => cancel;

    /// <summary>The text of the file row, for verification.</summary>
    public string CurrentFileText => fileValue.Text;

    /// <summary>The text of the volume row, for verification.</summary>
    public string VolumeText => volumeValue.Text;

    /// <summary>The text of the rate row, for verification.</summary>
    public string RateText => rateValue.Text;

    /// <summary>Resets the panel and arms the cancel button for a transfer.</summary>
    public void BeginOperation()
    {
        // Cleared first so figures from the previous transfer don't feed the new rate.
        Clear();
        cancel.Disabled = false;
        cancel.MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    /// <summary>Disarms the cancel button once the transfer has ended.</summary>
    public void EndOperation()
    {
        cancel.Disabled = true;
        cancel.MouseDefaultCursorShape = CursorShape.Arrow;
    }

    /// <summary>Sets every row from one progress callback.</summary>
    public void Report(string currentFile, long bytesDone, long bytesTotal, int filesDone, int filesTotal)
    {
        // An empty name shows the placeholder dash. The tooltip repeats the text because long
        // names are cut with an ellipsis.
        fileValue.Text = currentFile.Length == 0 ? Unmeasured : currentFile;
        fileValue.TooltipText = fileValue.Text;
        filesValue.Text = $"{filesDone} / {filesTotal}";
        volumeValue.Text = $"{ByteFormat.Describe(bytesDone)} / {ByteFormat.Describe(bytesTotal)}";
        rateValue.Text = ByteFormat.DescribeRate(MeasureRate(bytesDone));
    }

    /// <summary>
    /// Also resets the rate state, so the next transfer builds a fresh baseline. The cancel button
    /// is left as it is.
    /// </summary>
    private void Clear()
    {
        lastMeasureAt = 0;
        lastBytesDone = 0;
        smoothedRate = 0;
        fileValue.Text = Unmeasured;
        fileValue.TooltipText = string.Empty;
        filesValue.Text = Unmeasured;
        volumeValue.Text = Unmeasured;
        rateValue.Text = Unmeasured;
    }

    /// <summary>The rate over the last full window, smoothed so it reads as a speed rather than noise.</summary>
    private double MeasureRate(long bytesDone)
    {
        long now = (long)Time.GetTicksMsec();
        // A zero timestamp means no baseline yet. The first report only records one and shows a
        // rate of 0.
        if (lastMeasureAt == 0)
        {
            lastMeasureAt = now;
            lastBytesDone = bytesDone;
            return 0;
        }

        long elapsed = now - lastMeasureAt;
        // Inside the window the baseline is left in place, so elapsed time keeps growing until a
        // full window has passed. Reports in between repeat the last rate instead of flickering.
        if (elapsed < RateWindowMilliseconds)
        {
            return smoothedRate;
        }

        long gained = bytesDone - lastBytesDone;
        lastMeasureAt = now;
        lastBytesDone = bytesDone;
        // A stall or a byte count that went backwards keeps the previous rate. The baseline has
        // already moved, so the next window starts from here.
        if (gained <= 0)
        {
            return smoothedRate;
        }

        // Bytes per second, for example 500000 bytes over 250 ms gives 2000000 B/s. Elapsed is at
        // least the window length here, so it is never zero.
        double instant = gained * 1000d / elapsed;
        // Exponential smoothing that keeps 70% of the old rate. The first real sample is taken as
        // is so the display doesn't ramp up from zero. For example, a smoothed rate of 1000 B/s
        // and an instant rate of 2000 B/s give 1300 B/s.
        smoothedRate = smoothedRate <= 0 ? instant : (smoothedRate * 0.7) + (instant * 0.3);
        return smoothedRate;
    }

    private static HBoxContainer AddRow(Container rows, string caption, Label value)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(0, RowHeight) };
        rows.AddChild(row);

        var name = new Label { Text = caption, MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(CaptionWidth, 0) };
        ChroniqueTheme.StyleLabel(name, 15, ChroniqueTheme.InkMuted);
        row.AddChild(name);

        ChroniqueTheme.StyleLabel(value, 16, ChroniqueTheme.InkStrong, ChroniqueTheme.BarlowSemiBold);
        // The value labels ignore the mouse; the constructor lets the file row take it back.
        value.MouseFilter = MouseFilterEnum.Ignore;
        value.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(value);
        return row;
    }
}

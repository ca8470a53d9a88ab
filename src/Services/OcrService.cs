using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RepTracker.Models;

namespace RepTracker.Services;

/// <summary>
/// Looks at the reputation bar in the calibrated screen region and measures where
/// the arrow sits on the track.
///
/// The track is the row with the longest contiguous turquoise run; the arrow is the
/// turquoise pixels in the rows above it. Its mean x position relative to the track
/// gives the progress in percent.
/// </summary>
public sealed class OcrService : IDisposable
{
    private readonly Action<string>? _log;
    private Rectangle _region;

    public OcrService(string tessdataDir, Action<string>? log = null)
    {
        _log = log;
    }

    public void SetRegion(Rectangle region) => _region = region;
    /// <summary>
    /// A region needs more than 4 px in each dimension before any capture is attempted.
    /// </summary>
    public bool HasRegion => _region.Width > 4 && _region.Height > 4;

    public async Task<OcrResult> CaptureDelphiRepAsync(Func<Task<Image?>> screenshotProvider)
    {
        if (!HasRegion)
            return new OcrResult { Success = false, Reason = "NotCalibrated" };

        Image? screenshot;
        try { screenshot = await screenshotProvider().ConfigureAwait(false); }
        catch (Exception ex)
        {
            _log?.Invoke($"[RepTracker] Screenshot error: {ex.Message}");
            return new OcrResult { Success = false, Reason = "NoScreenshot" };
        }
        if (screenshot == null) return new OcrResult { Success = false, Reason = "NoScreenshot" };

        using (screenshot)
        {
            using var bmp = new Bitmap(screenshot);
            // Clip region to bitmap bounds (safety if screenshot size differs from calibration)
            var clip = Rectangle.Intersect(_region, new Rectangle(0, 0, bmp.Width, bmp.Height));
            if (clip.Width < 4 || clip.Height < 4)
                return new OcrResult { Success = false, Reason = "RegionOutOfBounds" };

            // The crop is forced to 32bpp ARGB, so MeasureBar can rely on 4 bytes per pixel in
            // BGRA order.
            using var crop = bmp.Clone(clip, PixelFormat.Format32bppArgb);
            SaveDebugCrop(crop);
            return MeasureBar(crop);
        }
    }

    private OcrResult MeasureBar(Bitmap crop)
    {
        int w = crop.Width, h = crop.Height;
        var data = crop.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        int stride = data.Stride;
        var buf = new byte[Math.Abs(stride) * h];
        Marshal.Copy(data.Scan0, buf, 0, buf.Length);
        crop.UnlockBits(data);

        // BGRA: turquoise = strong green, fair blue, clearly less red.
        bool Turq(int x, int y)
        {
            // Uses the stride rather than w*4, because rows may be padded.
            int i = y * stride + x * 4;
            byte b = buf[i], g = buf[i + 1], r = buf[i + 2];
            return g > 120 && b > 90 && g > r + 35;
        }

        // Track = row with the longest contiguous turquoise run.
        int trackY = -1, trackStart = 0, trackEnd = 0, bestLen = 0;
        for (int y = 0; y < h; y++)
        {
            int run = 0, runStart = -1, rowBest = 0, rowStart = 0, rowEnd = 0;
            for (int x = 0; x < w; x++)
            {
                if (Turq(x, y))
                {
                    if (runStart < 0) runStart = x;
                    run++;
                    if (run > rowBest) { rowBest = run; rowStart = runStart; rowEnd = x; }
                }
                else { runStart = -1; run = 0; }
            }
            // A strictly longer run is required, so between equal rows the topmost one is chosen
            // as the track.
            if (rowBest > bestLen) { bestLen = rowBest; trackY = y; trackStart = rowStart; trackEnd = rowEnd; }
        }

        int trackWidth = trackEnd - trackStart;
        // The track must span at least 20% of the crop width and 10 px. Otherwise the bar is taken
        // as not shown.
        if (trackY < 0 || bestLen < w * 0.2 || trackWidth < 10)
        {
            _log?.Invoke($"[RepTracker] No bar track found (longest run {bestLen}/{w}) -> tab probably closed.");
            return new OcrResult { Success = false, Reason = "DelphiNotOpen" };
        }

        // Arrow: turquoise pixels in the up to 40 rows above the track, leaving a 4-row gap.
        long sumX = 0;
        int count = 0;
        // Scans rows trackY-40 to trackY-4, clamped at 0. A track in the top 4 rows gets no arrow
        // scan and so reads 0%.
        for (int y = Math.Max(0, trackY - 40); y <= trackY - 4; y++)
            for (int x = trackStart; x <= trackEnd; x++)
                if (Turq(x, y)) { sumX += x; count++; }

        float percent;
        if (count >= 2)
        {
            double arrowX = (double)sumX / count;
            // For example, track 100..300 with an arrow mean of 150 gives 100*50/200 = 25%.
            percent = (float)(100d * (arrowX - trackStart) / trackWidth);
            _log?.Invoke($"[RepTracker] Track x={trackStart}..{trackEnd} (width {trackWidth}), Pfeil x~{arrowX:0} ({count}px) -> {percent:0.0}%");
        }
        else
        {
            percent = 0f;
            _log?.Invoke($"[RepTracker] Track x={trackStart}..{trackEnd}, no arrow above -> 0%");
        }

        // Clamped because the mean arrow x can fall slightly outside the track run.
        return new OcrResult { Success = true, ProgressPercent = Math.Clamp(percent, 0f, 100f) };
    }

    private void SaveDebugCrop(Bitmap crop)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SCOverlay", "RepTracker");
            Directory.CreateDirectory(dir);
            // Overwritten on each capture, so only the latest crop is kept.
            crop.Save(Path.Combine(dir, "last_rep_crop.png"), ImageFormat.Png);
        }
        catch (Exception ex) { _log?.Invoke("[RepTracker] Failed to save debug crop: " + ex.Message); }
    }

    public void Dispose() { }
}

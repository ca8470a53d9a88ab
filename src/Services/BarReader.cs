using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RepTracker.Services
{
    /// <summary>
    /// Finds the cyan position arrow of the reputation bar and converts its position into a
    /// 0..100 percentage using calibrated bar endpoints.
    /// Coordinates are absolute screen pixels (what the game window shows).
    /// </summary>
    public sealed class BarReader
    {
        private readonly Action<string> _log;
        public Rectangle ScrollRect;
        public int TierX;          // color sample column: TIER% right end (right-anchored)
        public int TierY;          // row where the long cyan tier line sits at calibration time
        public int BarLeftX;       // BAR_LEFT_X -> 0%
        public int BarRightX;      // BAR_RIGHT_X -> 100%
        public int BarY;           // calibrated y of the bar row
        public int ArrowBaseX;     // x of the arrow at calibration time
        private const int RightEndTolerance = 40;
        private const int BoxHeightMin = 100;
        private const int BoxHeightMax = 340;

        public BarReader(Action<string> log = null) => _log = log;

        /// <summary>
        /// Geometry is usable only when the bar spans more than 10px and the bar row is positive.
        /// Measure and AutoMeasure both refuse without it.
        /// </summary>
        public bool HasGeometry => BarRightX - BarLeftX > 10 && BarY > 0;

        /// <summary>
        /// Ten comma-separated integers, in the exact order Parse reads them back.
        /// </summary>
        public string Serialize() => string.Join(",", ScrollRect.X, ScrollRect.Y, ScrollRect.Width, ScrollRect.Height,
            TierX, TierY, BarLeftX, BarRightX, BarY, ArrowBaseX);

        public bool Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            var p = s.Split(',');
            if (p.Length != 10) return false;
            int[] v = new int[10];
            for (int i = 0; i < 10; i++) if (!int.TryParse(p[i], out v[i])) return false;
            ScrollRect = new Rectangle(v[0], v[1], v[2], v[3]);
            TierX = v[4]; TierY = v[5]; BarLeftX = v[6]; BarRightX = v[7]; BarY = v[8]; ArrowBaseX = v[9];
            // A parse with well-formed numbers still returns false when the geometry is unusable.
            // The fields are overwritten either way.
            return HasGeometry;
        }

        /// <summary>
        /// Calibration arrow position as a percentage. For BarLeftX=100, BarRightX=300 and
        /// ArrowBaseX=150 it gives 25%.
        /// </summary>
        public float BaselinePercent => HasGeometry
            ? Math.Clamp(100f * (ArrowBaseX - BarLeftX) / (BarRightX - BarLeftX), 0f, 100f) : 0f;

        // ---------- color tests ----------
        // Arrow / right-end-marker cyan: mostly green+blue, clearly above red.
        private static bool Cyan(byte r, byte g, byte b) =>
            g > 130 && b > 105 && g > r + 40;
        // Strong saturated cyan — the arrow fill, which beats the thin dark-teal bar border.
        private static bool StrongCyan(byte r, byte g, byte b) =>
            g > 200 && b > 195 && r < 95;
        // Empty (unfilled) bar region: semi-transparent cyan over black -> low-mid teal.
        private static bool UnfilledBar(byte r, byte g, byte b) =>
            g > 180 && b > 170 && r >= 60 && r < 175;

        /// <summary>
        /// Measures without a fixed bar row: scans the strip between the calibrated bar ends over
        /// the whole capture height. Rows with exactly one short strong-cyan run are arrow rows;
        /// if they form a single cluster, its middle gives the percentage. Otherwise rows whose
        /// strong-cyan run starts at the strip's left edge and is followed by mostly unfilled bar
        /// give the fill edge.
        /// </summary>
        public BarReading AutoMeasure(Bitmap full)
        {
            if (!HasGeometry)
            {
                return new BarReading { Ok = false, Reason = "NoGeometry" };
            }
            try
            {
                int x0 = Math.Max(0, BarLeftX);
                int x1 = Math.Min(full.Width - 1, BarRightX);
                int w = x1 - x0;
                if (w < 20)
                {
                    return new BarReading { Ok = false, Reason = "Error" };
                }

                // Strip between the calibrated bar ends over the full capture height.
                var strip = new Rectangle(x0, 0, w, full.Height);
                var sd = full.LockBits(strip, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var arrowRuns = new List<int>();
                var goalRuns = new List<int>();
                try
                {
                    int bytes = w * 4;
                    var row = new byte[bytes];
                    int stride = sd.Stride;
                    for (int y = 0; y < full.Height; y++)
                    {
                        Marshal.Copy(IntPtr.Add(sd.Scan0, y * stride), row, 0, bytes);
                        int runs = 0, start = 0, end = 0;
                        for (int i = 0; i < w;)
                        {
                            int px = i * 4;
                            // Pixels are read as B,G,R from the 32bpp ARGB buffer, so the colour
                            // test takes index +2 as red and index +0 as blue.
                            if (StrongCyan(row[px + 2], row[px + 1], row[px]))
                            {
                                int runStart = i;
                                while (i < w)
                                {
                                    int j = i * 4;
                                    if (!StrongCyan(row[j + 2], row[j + 1], row[j])) break;
                                    i++;
                                }
                                runs++;
                                // A second strong-cyan run in the same row rejects the whole row,
                                // so runs stays at 2 and the row counts as neither an arrow row
                                // nor a fill row.
                                if (runs != 1) break; // several disjoint runs = crossing canvas texture
                                start = runStart;
                                end = i - 1;
                            }
                            else i++;
                        }

                        if (runs == 1)
                        {
                            int len = end - start + 1;
                            // The arrow's width is 4..30px and it must not touch the strip's left
                            // edge (start > 2). A run that starts at 0 is treated as the filled
                            // part instead.
                            if (len >= 4 && len <= 30 && start > 2)
                            {
                                // This stores the run's middle relative to the strip start (x0).
                                // Callers add x0 back to get screen x.
                                arrowRuns.Add((start + end) / 2);
                            }
                            else if (start == 0 && len >= 6 && len < w - 6)
                            {
                                // Filled part starting at the strip start, followed by unfilled bar.
                                int rest = w - len, cnt = 0;
                                for (int i = len; i < w; i++)
                                {
                                    int px = i * 4;
                                    if (UnfilledBar(row[px + 2], row[px + 1], row[px])) cnt++;
                                }
                                // The rest of the row must be at least 8px and at least half
                                // unfilled-bar colour. For example, w=200 and len=60 give
                                // rest=140, so 70 or more unfilled pixels are needed.
                                if (rest >= 8 && cnt >= rest / 2) goalRuns.Add(len);
                            }
                        }
                    }
                }
                finally
                {
                    full.UnlockBits(sd);
                }

                if (arrowRuns.Count > 0)
                {
                    arrowRuns.Sort();
                    // Cluster runs that are adjacent (<=10px apart) into one arrow span.
                    var spans = new List<List<int>>();
                    foreach (int v in arrowRuns)
                    {
                        // The runs are sorted, so comparing against the last member of the newest
                        // span is enough to decide adjacency.
                        if (spans.Count > 0 && v - spans[^1][^1] <= 10)
                        {
                            spans[^1].Add(v);
                        }
                        else
                        {
                            spans.Add(new List<int> { v });
                        }
                    }
                    // Only a single cluster is trusted. Two or more separated candidates fail the
                    // measurement rather than guess.
                    if (spans.Count == 1)
                    {
                        var cl = spans[0];
                        // This takes the median row of the cluster. For 7 rows it is index 3, the
                        // centre of the arrow's vertical extent.
                        int arrow = cl[cl.Count / 2];
                        // The percentage is relative to the strip width, not BarRightX-BarLeftX.
                        // These differ when the capture clips the right end. For example, arrow=50
                        // with w=200 gives 25%.
                        float pct = Math.Clamp(100f * arrow / w, 0f, 100f);
                        _log?.Invoke($"[RepTracker] Auto measure (arrow): x={x0 + arrow} ({cl.Count} rows) -> {pct:0.0}%");
                        return new BarReading { Ok = true, Percent = pct, ArrowX = x0 + arrow };
                    }
                    _log?.Invoke($"[RepTracker] Auto ambiguous: {spans.Count} arrow candidates -> click manually.");
                    // The reason "DelphiNotOpen" also covers the ambiguous case, so callers can't
                    // tell ambiguity from an absent bar.
                    return new BarReading { Ok = false, Reason = "DelphiNotOpen" };
                }

                // The fill edge is only used when no arrow rows were found, so the arrow always
                // takes priority.
                if (goalRuns.Count > 0)
                {
                    // Median fill edge across the matching rows.
                    goalRuns.Sort();
                    int fill = goalRuns[goalRuns.Count / 2];
                    float percent = Math.Clamp(100f * fill / w, 0f, 100f);
                    _log?.Invoke($"[RepTracker] Auto measure (edge): x={x0 + fill} -> {percent:0.0}%");
                    return new BarReading { Ok = true, Percent = percent, ArrowX = x0 + fill };
                }

                _log?.Invoke("[RepTracker] Auto: no arrow/bar detected.");
                return new BarReading { Ok = false, Reason = "DelphiNotOpen" };
            }
            catch (Exception ex)
            {
                _log?.Invoke("[RepTracker] Auto measure error: " + ex.Message);
                return new BarReading { Ok = false, Reason = "Error" };
            }
        }

        /// <summary>
        /// Measures a pre-captured band that contains one category's bar section. Finds the box
        /// framed by two long strong-cyan border lines (starting near the left edge), then takes
        /// the longest unfilled-bar run of each row inside it as the empty part of the bar. When
        /// <paramref name="expectedRightEnd"/> is given, that run must end near that x.
        /// </summary>
        public BarReading MeasureBand(Bitmap band, int barWidth, int expectedRightEnd = -1)
        {
            int W = band.Width, H = band.Height;
            if (W < 40 || H < 10 || barWidth < 20)
            {
                return new BarReading { Ok = false, Reason = "Error" };
            }

            try
            {
                var sd = band.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var boxBorder = new bool[H];
                var arrowStart = new int[H];
                var runLenAtStart = new int[H];
                try
                {
                    int bytes = W * 4;
                    int stride = sd.Stride;
                    // A border line must span more than 60% of the band width. For W=300 that
                    // means a run of at least 181px.
                    int minBorderLen = (int)(W * 0.6);
                    var row = new byte[bytes];
                    for (int y = 0; y < H; y++)
                    {
                        Marshal.Copy(IntPtr.Add(sd.Scan0, y * stride), row, 0, bytes);
                        int bestRun = 0, bestRunStart = -1;
                        int curRun = 0, curStart = -1, gap = 0;
                        int bestUnfilled = 0, bestUnfilledStart = -1;
                        int curUnfilled = 0, curUnfilledStart = -1, unfilledGap = 0;
                        for (int i = 0; i < W; i++)
                        {
                            int px = i * 4;
                            byte r = row[px + 2], g = row[px + 1], b = row[px];

                            if (StrongCyan(r, g, b))
                            {
                                if (curStart < 0) curStart = i;
                                curRun = i - curStart + 1;
                                gap = 0;
                                if (curRun > bestRun) { bestRun = curRun; bestRunStart = curStart; }
                            }
                            else if (curStart >= 0 && ++gap > 2)
                            {
                                curStart = -1; curRun = 0; gap = 0;
                            }

                            if (UnfilledBar(r, g, b))
                            {
                                if (curUnfilledStart < 0) curUnfilledStart = i;
                                curUnfilled = i - curUnfilledStart + 1;
                                unfilledGap = 0;
                            }
                            else if (curUnfilledStart >= 0 && ++unfilledGap > 4)
                            {
                                if (curUnfilled > bestUnfilled) { bestUnfilled = curUnfilled; bestUnfilledStart = curUnfilledStart; }
                                curUnfilledStart = -1; curUnfilled = 0; unfilledGap = 0;
                            }
                        }

                        // A run still open at the row end is never closed inside the loop, so it
                        // is compared here.
                        if (curUnfilledStart >= 0 && curUnfilled > bestUnfilled)
                        {
                            bestUnfilled = curUnfilled;
                            bestUnfilledStart = curUnfilledStart;
                        }

                        // Border rows must start within the first 35px of the band, which excludes
                        // long runs that begin mid-band.
                        boxBorder[y] = bestRun > minBorderLen && bestRunStart >= 0 && bestRunStart < 35;
                        // The unfilled run's start is used as the arrow/fill edge for this row,
                        // and its length as the empty part.
                        arrowStart[y] = bestUnfilledStart;
                        runLenAtStart[y] = bestUnfilled;
                    }
                }
                finally
                {
                    band.UnlockBits(sd);
                }

                // Anchor on the box framed by two long border lines.
                var (boxTop, boxBottom) = FindActiveBox(boxBorder, H);
                if (boxTop < 0)
                {
                    return new BarReading { Ok = false, Reason = "DelphiNotOpen" };
                }

                var arrows = new List<int>();
                var boxRows = new List<int>();
                int arrowX = 0;
                for (int y = boxTop; y <= boxBottom; y++)
                {
                    int start = arrowStart[y];
                    int len = runLenAtStart[y];
                    // The row is rejected when the empty run starts at x=0, is shorter than 12px,
                    // or nearly fills the bar (within 4px of barWidth), since none of these give a
                    // usable fill edge.
                    if (start < 1 || len < 12 || len > barWidth - 4)
                    {
                        continue;
                    }
                    // With an expected right end, the empty run must end within RightEndTolerance
                    // (40px) of it.
                    if (expectedRightEnd >= 0 && Math.Abs(start + len - expectedRightEnd) > RightEndTolerance)
                    {
                        continue;
                    }
                    arrows.Add(len);
                    boxRows.Add(y);
                    // ArrowX ends up as the start of the last accepted row, not the median row.
                    arrowX = start;
                }

                // Fewer than 2 qualifying rows are not trusted as a bar.
                if (arrows.Count < 2)
                {
                    return new BarReading { Ok = false, Reason = "DelphiNotOpen" };
                }

                // Median across the box's rows, so single outlier rows don't decide.
                arrows.Sort();
                int width = arrows[arrows.Count / 2];
                // The percentage is the filled share, so the empty width is subtracted. For
                // barWidth=200 and width=50 this gives 75%.
                float pct = Math.Clamp(100f * (barWidth - width) / barWidth, 0f, 100f);
                _log?.Invoke($"[RepTracker] Bar in box y={boxTop}..{boxBottom} ({arrows.Count} rows) " +
                             $"-> {pct:0.0}%");
                return new BarReading {
                    Ok = true, Percent = pct, ArrowX = arrowX,
                    BandY = (boxRows[0] + boxRows[boxRows.Count - 1]) / 2 };
            }
            catch (Exception ex)
            {
                _log?.Invoke("[RepTracker] MeasureBand error: " + ex.Message);
                return new BarReading { Ok = false, Reason = "Error" };
            }
        }

        /// <summary>
        /// Groups border rows (gaps of up to 4px) into lines and returns the first pair of lines
        /// whose distance lies between <see cref="BoxHeightMin"/> and <see cref="BoxHeightMax"/>.
        /// </summary>
        private static (int Top, int Bottom) FindActiveBox(bool[] boxBorder, int H)
        {
            var runs = new List<(int Start, int End)>();
            for (int y = 0; y < H; y++)
            {
                if (!boxBorder[y])
                {
                    continue;
                }
                // Border rows up to 4px apart merge into one line, so a thick or antialiased
                // border counts once.
                if (runs.Count > 0 && y - runs[^1].End <= 4)
                {
                    runs[^1] = (runs[^1].Start, y);
                }
                else
                {
                    runs.Add((y, y));
                }
            }
            for (int i = 0; i < runs.Count; i++)
            {
                for (int j = i + 1; j < runs.Count; j++)
                {
                    // The distance is measured from the end of the upper line to the start of the
                    // lower one, which is the box's inner height.
                    int dist = runs[j].Start - runs[i].End;
                    if (dist >= BoxHeightMin && dist <= BoxHeightMax)
                    {
                        // The box spans between the two lines, not including them. The first
                        // matching pair from the top wins.
                        return (runs[i].End, runs[j].Start);
                    }
                    // Runs are in ascending order, so once the distance exceeds the maximum, later
                    // j only grow farther and the inner loop stops.
                    if (dist > BoxHeightMax)
                    {
                        break;
                    }
                }
            }
            return (-1, -1);
        }

        /// <summary>
        /// Measures with the calibrated geometry: shifts the bar row by the tier line's offset,
        /// averages the x of all cyan pixels in the band above the bar and maps it onto the
        /// calibrated bar ends.
        /// </summary>
        public BarReading Measure(Bitmap full)
        {
            if (!HasGeometry)
            {
                return new BarReading { Ok = false, Reason = "NoGeometry" };
            }
            try
            {
                int shift = FindTierShift(full);
                // The tier line shift moves the bar row with scrolling. A shift of 0 (no line
                // found) leaves the calibrated row as is.
                int barY = BarY + shift;
                // The scanned band is 23 rows high, from barY-26 to barY-3, above the bar where
                // the arrow sits. Both ends are clamped into the image.
                int bottom = Math.Max(0, Math.Min(full.Height - 1, barY - 3));
                int top = Math.Max(0, barY - 26);
                int x0 = Math.Max(0, BarLeftX);
                int x1 = Math.Min(full.Width - 1, BarRightX);
                if (x1 - x0 < 10)
                {
                    return new BarReading { Ok = false, Reason = "Error" };
                }

                // The crop extends to barY+6 so the saved image shows the bar row below the
                // scanned band.
                SaveDebugCrop(full, x0, top, x1 - x0, barY + 6 - top);

                // Height is at least 1, so a band clamped to nothing still locks one row.
                var sd = full.LockBits(new Rectangle(x0, top, x1 - x0, Math.Max(1, bottom - top + 1)),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                long sumX = 0;
                int count = 0;
                try
                {
                    // This copies the whole locked block at once. Indexing uses y*Stride, which
                    // assumes a positive (top-down) stride.
                    var buf = new byte[Math.Abs(sd.Stride) * sd.Height];
                    Marshal.Copy(sd.Scan0, buf, 0, buf.Length);
                    for (int y = 0; y < sd.Height; y++)
                    {
                        for (int x = 0; x < sd.Width; x++)
                        {
                            int px = y * sd.Stride + x * 4;
                            if (Cyan(buf[px + 2], buf[px + 1], buf[px]))
                            {
                                sumX += x0 + x;
                                count++;
                            }
                        }
                    }
                }
                finally
                {
                    full.UnlockBits(sd);
                }

                // Fewer than 3 cyan pixels count as no arrow. TierShift is still reported so the
                // caller can see the offset used.
                if (count < 3)
                {
                    _log?.Invoke($"[RepTracker] No arrow in band (cnt {count}) -> REP tab probably closed.");
                    return new BarReading { Ok = false, Reason = "DelphiNotOpen", TierShift = shift };
                }

                // The arrow position is the centroid of all cyan pixels in the band. Any other
                // cyan inside the band pulls this average.
                int arrowX = (int)(sumX / count);
                float pct = Math.Clamp(100f * (arrowX - BarLeftX) / (BarRightX - BarLeftX), 0f, 100f);
                _log?.Invoke($"[RepTracker] Rank shift {shift}px, arrow x={arrowX} ({count}px) -> {pct:0.0}%");
                return new BarReading { Ok = true, Percent = pct, ArrowX = arrowX, TierShift = shift };
            }
            catch (Exception ex)
            {
                _log?.Invoke("[RepTracker] Measure error: " + ex.Message);
                return new BarReading { Ok = false, Reason = "Error" };
            }
        }

        /// <summary>
        /// Vertical offset of the longest cyan line (over half the scroll rect's width) relative
        /// to the calibrated tier row; 0 when none is found.
        /// </summary>
        private int FindTierShift(Bitmap full)
        {
            var rect = Rectangle.Intersect(ScrollRect, new Rectangle(0, 0, full.Width, full.Height));
            if (rect.Width < 20 || rect.Height < 20)
            {
                return 0;
            }
            var sd = full.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // The buffer is sized by rect.Height, which equals sd.Height here.
                var buf = new byte[Math.Abs(sd.Stride) * rect.Height];
                Marshal.Copy(sd.Scan0, buf, 0, buf.Length);
                int bestRow = -1;
                int bestLen = 0;
                for (int y = 0; y < rect.Height; y++)
                {
                    int cur = 0;
                    int longest = 0;
                    for (int x = 0; x < rect.Width; x++)
                    {
                        int px = y * sd.Stride + x * 4;
                        if (Cyan(buf[px + 2], buf[px + 1], buf[px]))
                        {
                            cur++;
                            if (cur > longest) longest = cur;
                        }
                        else
                        {
                            cur = 0;
                        }
                    }
                    // A line counts only if its longest contiguous cyan run exceeds half the rect
                    // width. Among such rows the longest wins, and the earliest row wins ties.
                    if (longest > rect.Width * 0.5 && longest > bestLen)
                    {
                        bestLen = longest;
                        bestRow = y;
                    }
                }
                if (bestRow < 0)
                {
                    return 0;
                }
                // rect.Y converts the row back to screen coordinates before comparing it with the
                // calibrated TierY.
                return rect.Y + bestRow - TierY;
            }
            finally
            {
                full.UnlockBits(sd);
            }
        }

        // Best-effort: keeps the last measured band as a PNG next to the app data.
        private void SaveDebugCrop(Bitmap full, int x, int y, int w, int h)
        {
            try
            {
                var rect = Rectangle.Intersect(new Rectangle(x, y, Math.Max(1, w), Math.Max(1, h)),
                    new Rectangle(0, 0, full.Width, full.Height));
                if (rect.Width < 2 || rect.Height < 2)
                {
                    return;
                }
                using (var crop = full.Clone(rect, PixelFormat.Format32bppArgb))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SCOverlay", "RepTracker");
                    Directory.CreateDirectory(dir);
                    crop.Save(Path.Combine(dir, "last_rep_crop.png"), ImageFormat.Png);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reputation categories stored on disk, plus learned log-location -> category and
    /// log-location -> rank maps.
    /// </summary>
    public sealed class CategoryStore
    {
        // Known factions — always present in the dropdown so the user can pick one before the
        // first capture (the list then grows from data).
        public static readonly string[] DefaultCategories =
        {
            "Bounty Hunters Guild",
            "Foxwell Enforcement",
            "Hockrow Agency",
            "Intersec Defense Solutions",
            "Northrock Service Group",
            "Eckhart Security",
            "Citizens for Prosperity",
            "Covalex",
            "Red Wind Linehaul",
            "Ling Family Hauling",
            "Recco Battaglia",
            "Dead Saints",
            "Headhunters",
            "Frontier Fighters",
        };

        private readonly string _file;
        private readonly Action<string> _log;
        private readonly object _lock = new object();
        private static readonly System.Text.Json.JsonSerializerOptions Opts =
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        private Data _data = new Data();

        public CategoryStore(Action<string> log = null)
        {
            _log = log;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SCOverlay", "RepTracker");
            _file = Path.Combine(dir, "categories.json");
        }

        public void Load()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(_file))
                    {
                        return;
                    }
                    // A null result keeps the current data. A parse error keeps it too, and the
                    // malformed file is kept as categories.json.bad so the next save does not
                    // overwrite it.
                    Data? d;
                    try
                    {
                        d = System.Text.Json.JsonSerializer.Deserialize<Data>(File.ReadAllText(_file), Opts);
                    }
                    catch (System.Text.Json.JsonException ex)
                    {
                        File.Move(_file, _file + ".bad", true);
                        _log?.Invoke("[RepTracker] Malformed categories kept as categories.json.bad: " + ex.Message);
                        return;
                    }
                    if (d != null)
                    {
                        _data = d;
                    }
                    _log?.Invoke($"[RepTracker] {_data.Categories.Count} categories loaded.");
                }
                catch (Exception ex)
                {
                    _log?.Invoke("[RepTracker] Failed to load categories: " + ex.Message);
                }
            }
        }

        private void Save_NoLock()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // Options are shared with Load so the indentation and property names round-trip.
                File.WriteAllText(_file, System.Text.Json.JsonSerializer.Serialize(_data, Opts));
            }
            catch (Exception ex)
            {
                _log?.Invoke("[RepTracker] Failed to save categories: " + ex.Message);
            }
        }

        public List<Models.RepCategory> GetAll()
        {
            lock (_lock)
            {
                // Returns a sorted copy, so callers can enumerate it without holding the lock.
                return _data.Categories.OrderBy(c => c.Name).ToList();
            }
        }

        /// <summary>Category names for the combobox — learned ones plus the built-in factions, sorted.</summary>
        public List<string> GetNames()
        {
            lock (_lock)
            {
                // Names are de-duplicated case-insensitively. Which casing survives depends on the
                // order, with stored categories coming before defaults.
                return _data.Categories.Select(c => c.Name)
                    .Concat(DefaultCategories)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n)
                    .ToList();
            }
        }

        /// <summary>Suggested category for a log location already seen, or prettified location.</summary>
        public string Suggest(string logKey)
        {
            if (string.IsNullOrWhiteSpace(logKey))
            {
                return "";
            }
            lock (_lock)
            {
                if (_data.FactionMap.TryGetValue(logKey, out var cat) && !string.IsNullOrWhiteSpace(cat))
                {
                    return cat;
                }
            }
            // Prettify runs outside the lock because it touches no shared state.
            return Prettify(logKey);
        }

        private static string Prettify(string s)
        {
            // "Stanton1_Lagrange-L1" -> "Stanton1 Lagrange-L1"; hyphens stay visible so different
            // spawn points stay distinguishable.
            return System.Text.RegularExpressions.Regex
                .Replace(s, "(?<=[a-z0-9])(?=[A-Z])", " ")   // space before an uppercase letter after a lowercase letter or digit
                .Replace('_', ' ')
                .Trim();
        }

        /// <summary>Remembers which category a log location belongs to.</summary>
        public void LearnMapping(string logKey, string category)
        {
            if (string.IsNullOrWhiteSpace(logKey) || string.IsNullOrWhiteSpace(category))
            {
                return;
            }
            lock (_lock)
            {
                _data.FactionMap[logKey] = category;
                // Every call rewrites the file, even when the mapping is unchanged.
                Save_NoLock();
            }
        }

        /// <summary>
        /// Remembers each (location → category, rank) triple seen in the game log. Changed
        /// values replace the stored ones; the file is only written when something changed.
        /// </summary>
        public void LearnMappings(IEnumerable<(string Location, string Category, string Rank)> triples)
        {
            if (triples == null)
            {
                return;
            }
            lock (_lock)
            {
                bool changed = false;
                foreach (var (loc, cat, rank) in triples)
                {
                    if (string.IsNullOrWhiteSpace(loc) || string.IsNullOrWhiteSpace(cat))
                    {
                        continue;
                    }
                    // Comparison here is ordinal and case-sensitive, so a change of case alone
                    // counts as a change and is saved.
                    if (!_data.FactionMap.TryGetValue(loc, out var existingCat) || !string.Equals(existingCat, cat, StringComparison.Ordinal))
                    {
                        _data.FactionMap[loc] = cat;
                        changed = true;
                    }
                    // An empty rank leaves any stored rank in place instead of clearing it.
                    if (!string.IsNullOrWhiteSpace(rank))
                    {
                        if (!_data.RankMap.TryGetValue(loc, out var existingRank) || !string.Equals(existingRank, rank, StringComparison.Ordinal))
                        {
                            _data.RankMap[loc] = rank;
                            changed = true;
                        }
                    }
                }
                if (changed)
                {
                    Save_NoLock();
                }
            }
        }

        /// <summary>Looks up the remembered category (and most recent rank) for a log
        /// location, if any. Returns whether a category was found.</summary>
        public bool TryGetMapping(string logKey, out string category, out string rank)
        {
            category = "";
            rank = "";
            if (string.IsNullOrWhiteSpace(logKey))
            {
                return false;
            }
            lock (_lock)
            {
                bool found = _data.FactionMap.TryGetValue(logKey, out var cat) && !string.IsNullOrWhiteSpace(cat);
                if (found)
                {
                    category = cat!;
                }
                // A rank can be returned even when no category is found, yet the result is still
                // false.
                if (_data.RankMap.TryGetValue(logKey, out var r) && !string.IsNullOrWhiteSpace(r))
                {
                    rank = r;
                }
                return found;
            }
        }

        /// <summary>
        /// Rebuilds the category summaries (rank, last percent, last seen, measurement count)
        /// from successful entries, grouped by category.
        /// </summary>
        public void RebuildFrom(IEnumerable<Models.RepEntry> entries)
        {
            lock (_lock)
            {
                var cats = new List<Models.RepCategory>();
                // Only successful entries with a category count. Grouping ignores case and keeps
                // the first seen casing as the name.
                foreach (var g in entries.Where(e => e.OcrSuccess && !string.IsNullOrWhiteSpace(e.Category))
                                        .GroupBy(e => e.Category, StringComparer.OrdinalIgnoreCase))
                {
                    var sorted = g.OrderBy(e => e.Timestamp).ToList();
                    // The newest entry by Timestamp supplies the rank and current percent. Groups
                    // are never empty, so sorted[^1] always exists.
                    var last = sorted[^1];
                    cats.Add(new Models.RepCategory
                    {
                        Name = g.Key,
                        Rank = last.Rank,
                        CurrentPercent = last.RepPercentAfter,
                        LastUpdated = last.Timestamp,
                        Measurements = sorted.Count,
                    });
                }
                // This replaces all categories outright. Categories with no qualifying entries
                // disappear, while FactionMap and RankMap are kept.
                _data.Categories = cats;
                Save_NoLock();
            }
        }

        private sealed class Data
        {
            public List<Models.RepCategory> Categories { get; set; } = new List<Models.RepCategory>();
            // log location display -> category
            public Dictionary<string, string> FactionMap { get; set; } = new Dictionary<string, string>();
            // log location display -> last seen rank
            public Dictionary<string, string> RankMap { get; set; } = new Dictionary<string, string>();
        }
    }
}

/*
 * Wraps an English Tesseract engine in sparse-text mode and turns a Bitmap into a list of words
 * with pixel bounding boxes. The engine is created once in the constructor; if that fails, the
 * instance stays usable but Ready is false and every read returns an empty list. The instance owns
 * the engine, so the caller must Dispose it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Tesseract;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace RepTracker.Services
{
    /// <summary>Local Tesseract OCR returning each recognized word and its bounding box.</summary>
    public sealed class TextOcr : IDisposable
    {
        private readonly TesseractEngine _engine;
        private readonly Action<string> _log;

        public bool Ready => _engine != null;

        public TextOcr(string tessdataDir, Action<string> log = null)
        {
            _log = log;
            try
            {
                _engine = new TesseractEngine(tessdataDir, "eng", EngineMode.Default);
                // Sparse-text mode: game UI is labels and numbers, not paragraphs.
                _engine.DefaultPageSegMode = PageSegMode.SparseText;
            }
            catch (Exception ex)
            {
                _log?.Invoke("[RepTracker] OCR init failed: " + ex.Message);
                // The instance stays alive with no engine instead of throwing, so callers check
                // Ready.
                _engine = null;
            }
        }

        /// <summary>Recognizes a bitmap; returns its words with their boxes.
        /// Coordinates are relative to the bitmap's top-left.</summary>
        public List<(string Text, Rectangle Box)> ReadWords(Bitmap bmp)
        {
            var result = new List<(string, Rectangle)>();
            if (_engine == null) return result;
            try
            {
                // The bitmap is re-encoded to PNG bytes because Pix.LoadFromMemory takes encoded
                // image data, not a Bitmap.
                byte[] png;
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    png = ms.ToArray();
                }
                using (var pix = Pix.LoadFromMemory(png))
                using (Page page = _engine.Process(pix))
                using (ResultIterator it = page.GetIterator())
                {
                    it.Begin();
                    do
                    {
                        // Words without a box are skipped and blank text is dropped; Tesseract's
                        // corner-based Rect becomes a Rectangle with the same origin and size.
                        if (it.TryGetBoundingBox(PageIteratorLevel.Word, out Tesseract.Rect r))
                        {
                            string text = it.GetText(PageIteratorLevel.Word);
                            if (!string.IsNullOrWhiteSpace(text))
                                result.Add((text.Trim(), new Rectangle(r.X1, r.Y1, r.Width, r.Height)));
                        }
                    } while (it.Next(PageIteratorLevel.Word));
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and the words collected so far are still returned, which may
                // be none.
                _log?.Invoke("[RepTracker] OCR read error: " + ex.Message);
            }
            return result;
        }

        public void Dispose() => _engine?.Dispose();
    }
}

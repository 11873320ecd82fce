/*
 * Captures a window that is scrolled step by step as a series of screenshots and joins them into
 * one tall image. Start takes the foreground window and launches a background loop that grabs the
 * window content, stores the frame, scrolls the window down and waits 200 ms, until its token is
 * cancelled. Done cancels the loop, stitches the stored frames and raises CaptureCompleted with
 * the image or null, while Cancel discards the frames and raises CaptureCancelled. The frame list
 * is shared by the loop and these calls under one lock. Stitching drops, from each frame, the top
 * rows that repeat the bottom of the frame before it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;
using NorlaTo.Native;

namespace NorlaTo.Services
{
    public class ScrollCaptureService
    {
        private readonly CaptureService _captureService;
        /// <summary>
        /// Replaced on every Start, and both Done and Cancel signal it to end the running loop.
        /// </summary>
        private CancellationTokenSource _cts;
        private IntPtr _targetWindow;
        private bool _isCapturing;
        
        public event Action CaptureStarted;
        public event Action<Bitmap> CaptureCompleted;
        public event Action CaptureCancelled;

        public bool IsCapturing => _isCapturing;

        // Captured frames storage
        private List<Bitmap> _frames = new List<Bitmap>();
        /// <summary>
        /// Guards _frames between the background loop, which adds to it, and Done or Cancel, which
        /// empty it.
        /// </summary>
        private readonly object _framesLock = new object();
        /// <summary>
        /// When reached, the loop posts Done to the dispatcher and stops capturing.
        /// </summary>
        private const int MaxFrames = 100;  // Safety limit

        public ScrollCaptureService(CaptureService captureService)
        {
            _captureService = captureService;
        }

        public void Start()
        {
            // The window in front at the moment Start is called becomes the target; if there is
            // none, cancellation is reported and no loop starts.
            _targetWindow = Win32.GetForegroundWindow();
            if (_targetWindow == IntPtr.Zero) 
            {
                CaptureCancelled?.Invoke();
                return;
            }

            // Removes any entries left in the list before a new run begins.
            _frames.Clear();
            _isCapturing = true;
            _cts = new CancellationTokenSource();
            CaptureStarted?.Invoke();

            // Runs on the thread pool so Start returns at once; the token is read now, tying this
            // loop to this run's source.
            _ = Task.Run(() => CaptureLoop(_cts.Token));
        }

        private async Task CaptureLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Capture current frame
                    Bitmap frame = _captureService.CaptureWindowContent(_targetWindow);
                    
                    if (frame != null)
                    {
                        lock (_framesLock)
                        {
                            // Checked again under the lock: if Done or Cancel ran while this frame
                            // was being captured, the frame is disposed rather than added to a
                            // list that has already been stitched or emptied.
                            if (token.IsCancellationRequested) frame.Dispose();
                            else _frames.Add(frame);
                        }
                    }
                    
                    // Safety limit: auto-Done if too many frames captured
                    if (_frames.Count >= MaxFrames)
                    {
                        // Done is run through the application dispatcher; if there is no current
                        // application, the loop still exits but nothing calls Done.
                        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => Done());
                        break;
                    }

                    // Physically scroll window down
                    _captureService.ScrollWindowDown(_targetWindow);
                    
                    // Wait for UI to settle
                    await Task.Delay(200, token);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when Cancel() is called - ignore silently
            }
            catch (Exception)
            {
                // Ignore unexpected errors so the capture doesn't crash
            }
        }

        public void Done()
        {
            // Cancelling before taking the lock stops the loop at its next check or delay, and the
            // lock lets a frame being added finish first.
            _cts?.Cancel();
            _isCapturing = false;

            lock (_framesLock)
            {
                if (_frames.Count == 0)
                {
                    CaptureCompleted?.Invoke(null);
                    return;
                }

                // Stitch
                try
                {
                    // The stitched image is a new bitmap, so the frames can be disposed below
                    // whatever the outcome.
                    var finalImage = StitchFrames(_frames);
                    CaptureCompleted?.Invoke(finalImage);
                }
                catch (Exception)
                {
                    CaptureCompleted?.Invoke(null);
                }
                finally
                {
                    foreach (var f in _frames) f.Dispose();
                    _frames.Clear();
                }
            }
        }

        public void Cancel()
        {
            _cts?.Cancel();
            _isCapturing = false;
            lock (_framesLock)
            {
                foreach (var f in _frames) f.Dispose();
                _frames.Clear();
            }
            CaptureCancelled?.Invoke();
        }

        private Bitmap StitchFrames(List<Bitmap> frames)
        {
            if (frames.Count == 0) return null;
            // A single frame is returned as a copy because the stored frames are disposed after
            // stitching.
            if (frames.Count == 1) return new Bitmap(frames[0]);

            // The output width comes from the first frame only.
            int width = frames[0].Width;
            var validFrames = new List<(Bitmap frame, int cropTop, int cropBottom)>();
            
            // First frame is the anchor
            validFrames.Add((frames[0], 0, frames[0].Height));

            // Process subsequent frames
            for (int i = 1; i < frames.Count; i++)
            {
                // Example: two 1000-row frames where the scroll moved 300 rows give an overlap of
                // 700, so the second frame adds only rows 700 to 999.
                int overlap = FindOverlap(frames[i-1], frames[i]);
                // An overlap of the full height means the frame repeats the previous one, as when
                // scrolling can go no further, so this frame and all later ones are skipped.
                if (overlap >= frames[i].Height) 
                {
                    // Frame identically matched previous!
                    break;
                }
                
                // Add this frame, cropping 'overlap' pixels from the top
                validFrames.Add((frames[i], overlap, frames[i].Height));
            }

            int totalHeight = 0;
            foreach (var vf in validFrames)
            {
                // In the example above, the total is 1000 plus 300, which is 1300 rows.
                totalHeight += (vf.cropBottom - vf.cropTop);
            }

            // Safety check: ensure valid dimensions
            if (totalHeight <= 0)
            {
                return new Bitmap(frames[0]);
            }

            var result = new Bitmap(width, totalHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(result);
            g.Clear(Color.Transparent);
            
            int currentY = 0;
            foreach (var vf in validFrames)
            {
                int drawHeight = vf.cropBottom - vf.cropTop;
                
                var sourceRect = new Rectangle(0, vf.cropTop, width, drawHeight);
                var destRect = new Rectangle(0, currentY, width, drawHeight);
                
                // Copies only the uncropped slice of each frame, stacked directly below the
                // previous one.
                g.DrawImage(vf.frame, destRect, sourceRect, GraphicsUnit.Pixel);
                
                currentY += drawHeight;
            }

            return result;
        }

        /// <summary>
        /// Returns the largest k for which the last k rows of frame1 match the first k rows of
        /// frame2, trying k from the maximum downward so the first match is the biggest. Only up to
        /// three rows per candidate are compared, sampling every width/20-th column (800 pixels
        /// wide gives every 40th column), and each of the first three bytes of a pixel may differ
        /// by at most 5. A result of 0 means no overlap, so the whole frame is appended.
        /// </summary>
        private unsafe int FindOverlap(Bitmap frame1, Bitmap frame2)
        {
            int width = Math.Min(frame1.Width, frame2.Width);
            int maxOverlap = Math.Min(frame1.Height, frame2.Height);
            int stride = Math.Max(1, width / 20); // Sample fewer columns

            var rect1 = new Rectangle(0, 0, frame1.Width, frame1.Height);
            var rect2 = new Rectangle(0, 0, frame2.Width, frame2.Height);

            // Locking as 32bpp ARGB makes every pixel four bytes, which the index x * 4 relies on;
            // both are unlocked in the finally block.
            var data1 = frame1.LockBits(rect1, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var data2 = frame2.LockBits(rect2, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            try
            {
                byte* ptr1 = (byte*)data1.Scan0;
                byte* ptr2 = (byte*)data2.Scan0;
                int stride1 = data1.Stride;
                int stride2 = data2.Stride;

                // Search for overlapping region: bottom rows of frame1 against top rows of frame2
                for (int overlap = maxOverlap; overlap >= 1; overlap--)
                {
                    bool match = true;
                    
                    // Check up to 3 consecutive rows for speed.
                    int rowsToCheck = Math.Min(3, overlap); 
                    for (int r = 0; r < rowsToCheck; r++) 
                    {
                        int y1 = (frame1.Height - overlap) + r; 
                        // e.g. overlap=100. Height=1000. Start=900. y1 goes 900, 901...
                        int y2 = r; 
                        // y2 goes 0, 1...
                        
                        if (y1 >= frame1.Height || y2 >= frame2.Height) { match = false; break; }

                        // Rows are located by the bitmap's stride, since a row in memory can be
                        // longer than width times four.
                        byte* row1 = ptr1 + (y1 * stride1);
                        byte* row2 = ptr2 + (y2 * stride2);

                        for (int x = 0; x < width; x += stride)
                        {
                            int i = x * 4;
                            if (Math.Abs(row1[i] - row2[i]) > 5 || 
                                Math.Abs(row1[i+1] - row2[i+1]) > 5 || 
                                Math.Abs(row1[i+2] - row2[i+2]) > 5)
                            {
                                match = false;
                                break;
                            }
                        }
                        if (!match) break;
                    }

                    if (match) return overlap;
                }
                
                return 0;
            }
            finally
            {
                frame1.UnlockBits(data1);
                frame2.UnlockBits(data2);
            }
        }
    }
}

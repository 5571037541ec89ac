/*
 * Grabs the first video frame of a media file as a GDI+ bitmap. GetPoster opens the URL in a WPF
 * MediaPlayer and then waits in a Sleep/DoEvents loop until one of the two handlers sets the
 * shared finished flag. The opened handler renders the frame into retBitmap and raises GotBitmap,
 * and GetPoster then returns retBitmap. If the media fails to open, or rendering throws, retBitmap
 * stays null.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.IO;

namespace Lorvator.WPF
{
    public class MediaHelper
    {
        /// <summary>
        /// Reset to null at the start of each GetPoster call and filled only by mp_MediaOpened;
        /// Poster reads and writes the same field.
        /// </summary>
        Bitmap retBitmap;
        /// <summary>
        /// Exit condition of the wait loop in GetPoster, set by either handler.
        /// </summary>
        bool finished;

        System.Windows.Media.MediaPlayer mp = null;

        //event handler delegate
        public event EventHandler GotBitmap;

        public Bitmap Poster
        {
            get { return retBitmap; }
            set { retBitmap = value; }
        }

        public Bitmap GetPoster(string url)
        {
            try
            {
                retBitmap = null;
                finished = false;

                mp = new System.Windows.Media.MediaPlayer();
                mp.MediaOpened += new EventHandler(mp_MediaOpened);
                mp.MediaFailed += new EventHandler<System.Windows.Media.ExceptionEventArgs>(mp_MediaFailed);
                mp.ScrubbingEnabled = true;
                mp.Open(new Uri(url));
                // Position zero selects the first frame, which mp_MediaOpened renders.
                mp.Position = TimeSpan.Zero;

                // Blocks until mp_MediaOpened or mp_MediaFailed sets finished; DoEvents pumps
                // messages so those events can be raised on this thread.
                while (!finished)
                {
                    System.Threading.Thread.Sleep(100);
                    System.Windows.Forms.Application.DoEvents();
                }
                mp.MediaOpened -= new EventHandler(mp_MediaOpened);
                return retBitmap;
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc.ToString());
            }
            return null;
        }

        private void mp_MediaOpened(object sender, EventArgs e)
        {
            try
            {
                System.Windows.Media.MediaPlayer mp = sender as System.Windows.Media.MediaPlayer;

                System.Windows.Media.Imaging.RenderTargetBitmap bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(mp.NaturalVideoWidth, mp.NaturalVideoHeight, 0d, 0d, System.Windows.Media.PixelFormats.Pbgra32);

                System.Windows.Media.DrawingVisual dv = new System.Windows.Media.DrawingVisual();
                System.Windows.Media.DrawingContext dc = dv.RenderOpen();
                dc.DrawVideo(mp, new System.Windows.Rect(0d, 0d, mp.NaturalVideoWidth, mp.NaturalVideoHeight));
                dc.Close();

                bmp.Render(dv);

                System.Windows.Media.Imaging.BitmapFrame b = System.Windows.Media.Imaging.BitmapFrame.Create(bmp);
                int width = b.PixelWidth;
                int height = b.PixelHeight;
                // Pbgra32 is 32 bits per pixel, so (32 + 7) / 8 = 4 bytes per pixel; a
                // 640-pixel-wide frame gives a stride of 2560.
                int stride = width * ((b.Format.BitsPerPixel + 7) / 8);
                byte[] bits = new byte[height * stride];
                b.CopyPixels(bits, stride, 0);
                unsafe
                {
                    fixed (byte* pBits = bits)
                    {
                        IntPtr ptr = new IntPtr(pBits);
                        Bitmap pinned = new Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, ptr);
                        // The pinned Bitmap only wraps the array while it is fixed, so the frame
                        // is copied into a Bitmap that owns its own pixels before the wrapper is
                        // disposed.
                        retBitmap = new Bitmap(pinned);
                        pinned.Dispose();
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc.ToString());
            }
            finally
            {
                // Closed even when rendering threw, so the file and its decoder are released.
                mp.Close();
            }
            // Set after the try/finally, so the wait loop ends and GotBitmap fires even when
            // rendering threw, in which case Poster is null.
            finished = true;
            if (GotBitmap != null) { GotBitmap(this, EventArgs.Empty); }
        }

        private void mp_MediaFailed(object sender, System.Windows.Media.ExceptionEventArgs e)
        {
            System.Windows.Forms.MessageBox.Show(e.ErrorException.ToString(), "Get Medida Poster failed");
            // Ends the wait with retBitmap still null, so GetPoster returns null and GotBitmap is
            // not raised.
            finished = true;
        }

    }
}

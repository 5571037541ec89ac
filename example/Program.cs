/*
 * Fetches a poster bitmap for a video path or URL through MediaHelper and saves it as a PNG,
 * printing its size when GotBitmap fires; exits with 2 on bad usage, 1 with no poster, 0 on
 * success.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Lorvator.WPF;

namespace Example
{
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example <video path or URL> <poster.png>");
                return 2;
            }

            MediaHelper helper = new MediaHelper();
            // Subscribed before GetPoster so an event raised during that call is not missed.
            helper.GotBitmap += new EventHandler(helper_GotBitmap);
            Bitmap poster = helper.GetPoster(args[0]);
            // No output file is written when no poster comes back.
            if (poster == null)
            {
                Console.Error.WriteLine("no poster for " + args[0]);
                return 1;
            }
            poster.Save(args[1], ImageFormat.Png);
            return 0;
        }

        static void helper_GotBitmap(object sender, EventArgs e)
        {
            Bitmap poster = ((MediaHelper)sender).Poster;
            // The handler may run with Poster still null, so it prints nothing then.
            if (poster != null)
            {
                Console.WriteLine("poster: " + poster.Width + " x " + poster.Height);
            }
        }
    }
}

// Stand-in for the CPlan geometry library's flood filler: a queue-linear flood fill of the
// 4-connected region that has the start pixel's colour, painted magenta. Only what the
// project calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CPlan.Geometry
{
    /// <summary>
    /// The pixels of a bitmap as bytes, 4 per pixel in the order B, G, R, A, row after row
    /// (Stride bytes per row). A fill edits these bytes and then writes them back to the bitmap.
    /// </summary>
    public class PixelBuffer
    {
        public PixelBuffer(System.Drawing.Bitmap bitmap)
        {
            Bitmap = bitmap ?? throw new ArgumentNullException(nameof(bitmap));
            Stride = bitmap.Width * PixelFormatSize;
            Bits = new byte[Stride * bitmap.Height];
            var data = Lock(ImageLockMode.ReadOnly);
            try
            {
                for (int y = 0; y < bitmap.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, Bits, y * Stride, Stride);
            }
            finally { bitmap.UnlockBits(data); }
        }

        /// <summary>The bitmap itself; it holds the fill once a fill has run.</summary>
        public System.Drawing.Bitmap Bitmap { get; }

        public byte[] Bits { get; }

        /// <summary>Bytes per row.</summary>
        public int Stride { get; }

        /// <summary>Bytes per pixel.</summary>
        public int PixelFormatSize => 4;

        internal void WriteBack()
        {
            var data = Lock(ImageLockMode.WriteOnly);
            try
            {
                for (int y = 0; y < Bitmap.Height; y++)
                    Marshal.Copy(Bits, y * Stride, data.Scan0 + y * data.Stride, Stride);
            }
            finally { Bitmap.UnlockBits(data); }
        }

        private BitmapData Lock(ImageLockMode mode) =>
            Bitmap.LockBits(new Rectangle(0, 0, Bitmap.Width, Bitmap.Height), mode, PixelFormat.Format32bppArgb);
    }

    /// <summary>Holds the bitmap to fill; a concrete filler is made from it.</summary>
    public class AbstractFloodFiller
    {
        public AbstractFloodFiller(System.Drawing.Bitmap bitmap)
        {
            Bitmap = new PixelBuffer(bitmap);
        }

        /// <summary>A filler working on the same pixels as <paramref name="configSource"/>.</summary>
        public AbstractFloodFiller(AbstractFloodFiller configSource)
        {
            Bitmap = configSource.Bitmap;
        }

        public PixelBuffer Bitmap { get; }
    }

    public class QueueLinearFloodFiller : AbstractFloodFiller
    {
        // Fill colour magenta, opaque, as bytes B, G, R, A.
        private static readonly byte[] Fill = { 255, 0, 255, 255 };

        public QueueLinearFloodFiller(AbstractFloodFiller configSource) : base(configSource)
        {
        }

        /// <summary>
        /// Paints magenta every pixel reachable from <paramref name="pt"/> through left, right, up
        /// and down steps over pixels of exactly the start pixel's colour, writes the result to the
        /// bitmap, and returns the number of pixels painted (0 for a start outside the bitmap).
        /// </summary>
        public int FloodFill(System.Drawing.Point pt)
        {
            int width = Bitmap.Bitmap.Width, height = Bitmap.Bitmap.Height;
            if (pt.X < 0 || pt.Y < 0 || pt.X >= width || pt.Y >= height) return 0;

            byte[] bits = Bitmap.Bits;
            int stride = Bitmap.Stride, size = Bitmap.PixelFormatSize;
            int start = pt.Y * stride + pt.X * size;
            uint target = BitConverter.ToUInt32(bits, start);
            var done = new bool[width * height];
            int painted = 0;

            bool Fillable(int x, int y) =>
                !done[y * width + x] && BitConverter.ToUInt32(bits, y * stride + x * size) == target;

            // Paints the run of fillable pixels through (x, y) and returns its ends.
            (int left, int right) FillRun(int x, int y)
            {
                int left = x, right = x;
                while (left > 0 && Fillable(left - 1, y)) left--;
                while (right < width - 1 && Fillable(right + 1, y)) right++;
                for (int i = left; i <= right; i++)
                {
                    done[y * width + i] = true;
                    Buffer.BlockCopy(Fill, 0, bits, y * stride + i * size, size);
                    painted++;
                }
                return (left, right);
            }

            var runs = new Queue<(int left, int right, int y)>();
            var first = FillRun(pt.X, pt.Y);
            runs.Enqueue((first.left, first.right, pt.Y));
            while (runs.Count > 0)
            {
                var run = runs.Dequeue();
                foreach (int y in new[] { run.y - 1, run.y + 1 })
                {
                    if (y < 0 || y >= height) continue;
                    for (int x = run.left; x <= run.right; x++)
                    {
                        if (!Fillable(x, y)) continue;
                        var next = FillRun(x, y);
                        runs.Enqueue((next.left, next.right, y));
                        x = next.right;
                    }
                }
            }

            Bitmap.WriteBack();
            return painted;
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Imaging;

/// <summary>
/// Shows a caller's use of DxgiCapture: captures a rectangle for a number of frames and saves each
/// new image as frameN.png in the current folder.
/// </summary>
static class Program
{
    /// <summary>Arguments: x y width height frames.</summary>
    static void Main(string[] args)
    {
        var rect = new Rectangle(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]));
        int frames = int.Parse(args[4]);
        using (DxgiCapture capture = DxgiCapture.Create(rect))
        {
            for (int i = 1; i <= frames; i++)
            {
                using (Bitmap bmp = capture.NextFrame(1000))
                {
                    if (bmp != null)
                    {
                        bmp.Save("frame" + i + ".png", ImageFormat.Png);
                        Console.WriteLine("frame" + i + ".png " + bmp.Width + "x" + bmp.Height);
                    }
                    else
                        Console.WriteLine(capture.PointerOnly ? "pointer-only update" : "timeout");
                }
                Console.WriteLine(capture.LastFrameInfo);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Runs DxgiCapture against the stand-in in stubs/ on a two-screen X desktop (screen 0 640x480,
/// screen 1 320x240, so screen 1 starts at desktop X 640). One class, because every test draws on
/// the same screens and xunit runs the tests of a class one after another.
/// </summary>
public class DxgiCaptureTests
{
    /// <summary>Runs an X client on the given screen and waits for it; its exit code is left to the caller.</summary>
    static int Run(string program, string arguments, int screen)
    {
        string display = Environment.GetEnvironmentVariable("DISPLAY");
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
        info.EnvironmentVariables["DISPLAY"] = Regex.Replace(display, @"\.\d+$", "") + "." + screen;
        using (Process process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static void SetRoot(string arguments, int screen)
    {
        Assert.Equal(0, Run("xsetroot", arguments, screen));
    }

    [Fact]
    public void CapturesScreenOneAtTheRectangleOffsetClippedAtItsEdge()
    {
        // A 16x16 grid: white lines on every 16th row and column, black between them.
        SetRoot("-mod 16 16 -fg white -bg black", 1);
        using (DxgiCapture capture = DxgiCapture.Create(new Rectangle(640 + 5, 3, 400, 300)))
        using (Bitmap bmp = capture.NextFrame(1000))
        {
            Assert.Equal(new Size(320 - 5, 240 - 3), bmp.Size);
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    bool line = (x + 5) % 16 == 0 || (y + 3) % 16 == 0;
                    Assert.Equal(line ? Color.White.ToArgb() : Color.Black.ToArgb(), bmp.GetPixel(x, y).ToArgb());
                }
            // The using statement disposes the capture a second time, as IDisposable allows.
            capture.Dispose();
        }
    }

    [Fact]
    public void NextFrameTellsTimeoutPointerOnlyAndNewContentApart()
    {
        SetRoot("-solid blue", 0);
        Run("xdotool", "mousemove --screen 0 5 5", 0);
        using (DxgiCapture capture = DxgiCapture.Create(new Rectangle(100, 100, 20, 10)))
        {
            using (Bitmap first = capture.NextFrame(1000))
                Assert.Equal(Color.Blue.ToArgb(), first.GetPixel(0, 0).ToArgb());

            Assert.Null(capture.NextFrame(200));
            Assert.False(capture.PointerOnly);

            Run("xdotool", "mousemove --screen 0 50 60", 0);
            Assert.Null(capture.NextFrame(1000));
            Assert.True(capture.PointerOnly);

            SetRoot("-solid red", 0);
            using (Bitmap changed = capture.NextFrame(1000))
            {
                Assert.False(capture.PointerOnly);
                Assert.Equal(Color.Red.ToArgb(), changed.GetPixel(19, 9).ToArgb());
                Assert.Contains("accumulated=1", capture.LastFrameInfo);
            }
        }
    }

    [Fact]
    public void RectangleOnNoScreenIsRefused()
    {
        var error = Assert.Throws<InvalidOperationException>(() => DxgiCapture.Create(new Rectangle(640, 240, 10, 10)));
        Assert.Equal("no DXGI output contains the capture area", error.Message);
    }

    [Fact]
    public void ResizedScreenEndsTheDuplicationWithAccessLost()
    {
        using (DxgiCapture capture = DxgiCapture.Create(new Rectangle(640, 0, 320, 240)))
        {
            capture.NextFrame(1000).Dispose();
            // xrandr complains about the size and exits 1, but the screen has shrunk all the same.
            Run("xrandr", "--screen 1 --fb 200x200", 1);
            try
            {
                var error = Assert.Throws<COMException>(() => capture.NextFrame(1000));
                Assert.Equal(DxgiCapture.DXGI_ERROR_ACCESS_LOST, error.ErrorCode);
            }
            finally { Run("xrandr", "--screen 1 --fb 320x240", 1); }
        }
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace LaserService.Tests
{
    /// <summary>
    /// Camera folders that the tests draw: a temp folder named by VIDEOGRABBER_CAMERAS, one
    /// sub-folder a camera, each image a view of the camera at its own size.
    /// </summary>
    public static class Scene
    {
        public static readonly Rectangle Screen = new Rectangle(0, 0, 1920, 1080);
        public const string ScreenJson = "{\"X\":0,\"Y\":0,\"Width\":1920,\"Height\":1080}";
        public static readonly string AppFolder = Config.Constants.APPDIR + "\\" + Config.Constants.AppName;

        static Scene()
        {
            // The host creates the app folder, never the library.
            Directory.CreateDirectory(AppFolder);
        }

        /// <summary>New cameras, each showing a dark 640x480 room; gives the first camera's folder.</summary>
        public static string Cameras(params string[] names)
        {
            string root = Path.Combine(Path.GetTempPath(), "cameras-" + Guid.NewGuid().ToString("N"));
            foreach (string name in names)
                Draw(Path.Combine(root, name, "view.png"), 640, 480, null);
            Environment.SetEnvironmentVariable("VIDEOGRABBER_CAMERAS", root);
            return Path.Combine(root, names[0]);
        }

        /// <summary>Writes the view at once (drawn aside, then moved in), over a dark room.</summary>
        public static void Draw(string file, int width, int height, Action<Graphics> draw)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string aside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new Bitmap(width, height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.FromArgb(30, 30, 30));
                    draw?.Invoke(graphics);
                }
                bitmap.Save(aside, ImageFormat.Png);
            }
            if (File.Exists(file))
                File.Replace(aside, file, null);
            else
                File.Move(aside, file);
        }

        public static void Fill(Graphics graphics, int grey, params Point[] polygon)
        {
            using (var brush = new SolidBrush(Color.FromArgb(grey, grey, grey)))
                graphics.FillPolygon(brush, polygon);
        }

        [DllImport("libc")]
        static extern int dup(int fd);

        [DllImport("libc")]
        static extern int dup2(int fd, int fd2);

        /// <summary>What native code (the mouse) writes to stderr while the action runs.</summary>
        public static string NativeStderr(Action action)
        {
            string file = Path.GetTempFileName();
            int saved = dup(2);
            using (var stream = File.OpenWrite(file))
            {
                dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 2);
                try
                {
                    action();
                }
                finally
                {
                    dup2(saved, 2);
                }
            }
            return File.ReadAllText(file);
        }

        /// <summary>Polls until the condition holds or the timeout passes.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>A test that needs OpenCV, whose runtime package exists for x64 only.</summary>
    public sealed class OpenCvFactAttribute : FactAttribute
    {
        public OpenCvFactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                Skip = "OpenCV's runtime package exists for x64 only";
        }
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Config;
using Newtonsoft.Json;
using Services;
using VideoDetection;
using VidGrabNoForm;
using Xunit;
using static LaserService.DllLaserEngine;

namespace LaserService.Tests
{
    /// <summary>One test a job, through the exports in the order the game calls them.</summary>
    public class JobTests
    {
        /// <summary>
        /// Reading all the bytes first keeps the file from staying locked by the Bitmap, so tests
        /// can rewrite or delete it afterwards.
        /// </summary>
        static Bitmap ReadImage(string file) => new Bitmap(new MemoryStream(File.ReadAllBytes(file)));

        /// <summary>
        /// Removes any settings file left by an earlier run so each test starts without one;
        /// File.Delete does nothing when the file is absent. The export takes the bare name, not
        /// the full path.
        /// </summary>
        static string Settings(string name)
        {
            File.Delete(Scene.AppFolder + "\\" + name);
            return name;
        }

        [Fact]
        public void StartRegisteredAndDemo()
        {
            Scene.Cameras("Start Cam");
            Assert.Equal(0, Init(1));
            Assert.Equal(0, Init(0));
            Assert.Equal(25, PrepareGrabberExt(Scene.ScreenJson, Settings("start.cfg")));
        }

        [Fact]
        public void CamerasAndResolutions()
        {
            string camA = Scene.Cameras("CamA", "CamB");
            Scene.Draw(Path.Combine(Path.GetDirectoryName(camA), "CamB", "small.png"), 320, 240, null);
            Init(1);
            Assert.Equal("CamA,CamB", GetCameraList());
            // The stub lists a camera's sizes in file-name order, so this order follows the image
            // file names in CamB.
            Assert.Equal("320x240,640x480", GetResolutionList("CamB"));
            Assert.Equal(0, GetResolutionIndex());
            Assert.Equal(0, SetResolution(1));
            Assert.Equal(1, GetResolutionIndex());
            // Index 1 is the second listed size, 640x480.
            Assert.Equal("{\"X\":640,\"Y\":480}", GetResolution());
        }

        [Fact]
        public void CameraSettingsFile()
        {
            Scene.Cameras("Settings Cam");
            Init(1);
            Assert.Equal(0, SaveCameraConfiguration("Settings Cam"));
            // The file name drops the space from the camera name: "Settings Cam" is saved as
            // SettingsCam.cfg.
            var saved = JsonConvert.DeserializeObject<SCamera>(File.ReadAllText(Scene.AppFolder + "\\SettingsCam.cfg"));
            Assert.Equal("Settings Cam", saved.Name);
            Assert.Equal(new Size(640, 480), saved.Resolution);
            Assert.Equal(0, LoadCameraConfiguration("Settings Cam"));
            Assert.Equal(10, LoadCameraConfiguration("Missing Cam"));
        }

        [Fact]
        public void AppSettingsFile()
        {
            Init(1);
            string json = JsonConvert.SerializeObject(new AppConfig { CPULoad = 5, DistanceToScreen = 420 });
            Assert.Equal(0, SaveConfiguration(json, "app.cfg"));
            var loaded = JsonConvert.DeserializeObject<AppConfig>(LoadConfiguration("app.cfg"));
            Assert.Equal(5, loaded.CPULoad);
            Assert.Equal(420, loaded.DistanceToScreen);
            // Empty JSON text is refused with a nonzero code rather than written.
            Assert.Equal(23, SaveConfiguration("", "app.cfg"));
        }

        [Fact]
        public void PreviewAndScreenshot()
        {
            string cam = Scene.Cameras("Preview Cam");
            Scene.Draw(cam + "/view.png", 640, 480, g => Scene.Fill(g, 220, new Point(100, 80), new Point(540, 80), new Point(540, 400), new Point(100, 400)));
            Init(1);
            Assert.Equal(0, StartPreview("Preview Cam"));
            using (var shot = ReadImage(WriteScreenshot()))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, shot.RawFormat.Guid);
                Assert.Equal(new Size(640, 480), shot.Size);
                // JPEG is lossy, so pixels are checked within ranges. The centre lies inside the
                // quadrilateral filled at 220, and (20, 20) lies outside it.
                Assert.InRange(shot.GetPixel(320, 240).R, 200, 240);
                Assert.InRange(shot.GetPixel(20, 20).R, 15, 45);
            }
            Assert.Equal(0, StopPreview());
        }

        [Fact]
        public void PrepareGivesTheWholeFrameAsZone()
        {
            Scene.Cameras("Prepare Cam");
            Init(1);
            string settings = Settings("prepare.cfg");
            Assert.Equal(0, PrepareGrabber(settings));
            Assert.Equal(0, PrepareGrabberExt(Scene.ScreenJson, settings));
            // With no zone set, the zone is the whole 640x480 frame, corners clockwise from
            // top-left.
            Assert.Equal("[{\"X\":0,\"Y\":0},{\"X\":640,\"Y\":0},{\"X\":640,\"Y\":480},{\"X\":0,\"Y\":480}]", GetDetectionZone());
        }

        [Fact]
        public void DetectionZoneSetReadAndDrawn()
        {
            Scene.Cameras("Zone Cam");
            Init(1);
            string settings = Settings("zone.cfg");
            Assert.Equal(0, PrepareGrabber(settings));
            string zone = "[{\"X\":100,\"Y\":80},{\"X\":540,\"Y\":80},{\"X\":560,\"Y\":400},{\"X\":80,\"Y\":400}]";
            Assert.Equal(0, SetDetectionZone(zone, settings));
            Assert.Equal(zone, GetDetectionZone());
            // A zone with only three points is refused.
            Assert.Equal(11, SetDetectionZone("[{\"X\":1,\"Y\":1},{\"X\":9,\"Y\":1},{\"X\":9,\"Y\":9}]", settings));
            // A slightly tilted top edge is levelled, and the zone read back shows it so.
            Assert.Equal(0, SetDetectionZone(zone.Replace("{\"X\":540,\"Y\":80}", "{\"X\":540,\"Y\":90}"), settings));
            Assert.Equal(zone, GetDetectionZone());
            Assert.Equal(0, DrawDetectionZone(1));
            using (var drawn = ReadImage(Scene.AppFolder + "\\CalibrationZone.png"))
            {
                // (320, 80) lies on the top edge. At y = 240 the left edge runs from (100, 80) to
                // (80, 400), so it is at x = 90, and (20, 240) is outside it.
                Color border = drawn.GetPixel(320, 80), inside = drawn.GetPixel(320, 240), outside = drawn.GetPixel(20, 240);
                Assert.True(border.G > border.R + 50, "green border: " + border);
                Assert.True(inside.R > outside.R + 30, "yellow mask: " + inside);
            }
        }

        [OpenCvFact]
        public void CalibrationFindsTheScreen()
        {
            string cam = Scene.Cameras("Calibration Cam");
            Init(1);
            string settings = Settings("calibration.cfg");
            Assert.Equal(0, CalibrationStart(Scene.ScreenJson, settings));
            Assert.Equal(0, CalibrationShot(1));
            var corners = new[] { new Point(100, 80), new Point(540, 90), new Point(560, 400), new Point(80, 390) };
            Scene.Draw(cam + "/view.png", 640, 480, g => Scene.Fill(g, 220, corners));
            Assert.Equal(0, CalibrationShot(2));
            Assert.Equal(0, CalibrationEnd(2, settings));
            // The slightly tilted top and bottom edges come back levelled to their outer corners.
            var levelled = new[] { new Point(100, 80), new Point(540, 80), new Point(560, 400), new Point(80, 400) };
            var zone = JsonConvert.DeserializeObject<SPoint[]>(GetDetectionZone());
            for (int i = 0; i < 4; i++)
            {
                // Detected corners may be up to 4 pixels off the drawn ones.
                Assert.InRange(zone[i].X, levelled[i].X - 4, levelled[i].X + 4);
                Assert.InRange(zone[i].Y, levelled[i].Y - 4, levelled[i].Y + 4);
            }
        }

        /// <summary>
        /// Shoots a 2x2 spot at (320, 240) until a click lands: the first shots may fall in the start
        /// delay. With the whole 640x480 frame mapped onto 1920x1080, the cell's centre (321, 241)
        /// becomes (963, 542).
        /// </summary>
        static bool ShootUntil(string view, string expected)
        {
            return Scene.WaitFor(() =>
            {
                // The stub decodes a frame again only when the file's bytes change. Drawing the
                // blank frame between spots makes every spot a fresh change for the motion
                // detector.
                Scene.Draw(view, 640, 480, g => g.FillRectangle(Brushes.White, 320, 240, 2, 2));
                Thread.Sleep(200);
                Scene.Draw(view, 640, 480, null);
                Thread.Sleep(200);
                return GetXY() == expected;
            }, 8000);
        }

        [Fact]
        public void ShootingClicksAtTheScreenPoint()
        {
            string cam = Scene.Cameras("Shooting Cam");
            Init(1);
            string settings = Settings("shooting.cfg");
            Assert.Equal(0, PrepareGrabberExt(Scene.ScreenJson, settings));
            // Parking the cursor at the origin means a click logged at the expected point can only
            // come from the shot.
            SGrabber.SetCursorPos(0, 0);
            Assert.Equal(0, ShootingStart(settings));
            bool clicked = false;
            // The whole frame maps onto the screen at 1920/640 = 3 across and 1080/480 = 2.25
            // down. So (321, 241) becomes (963, 542.25), which is (963, 542).
            string mouse = Scene.NativeStderr(() => clicked = ShootUntil(cam + "/view.png", "{\"X\":963,\"Y\":542}"));
            Assert.True(clicked);
            Assert.Contains("LEFTDOWN at 963,542", mouse);
            Assert.Contains("LEFTUP at 963,542", mouse);
            Assert.Equal(0, ShootingStop(settings));
        }

        [Fact]
        public void AdjustmentSavesTheCorrection()
        {
            Scene.Cameras("Adjustment Cam");
            Init(1);
            string settings = Settings("adjustment.cfg");
            Assert.Equal(0, PrepareGrabberExt(Scene.ScreenJson, settings));
            Assert.Equal(0, AdjustmentStart(settings));
            // With zero offsets, the point comes back unchanged.
            Assert.Equal("{\"X\":963,\"Y\":542}", GetXYExt(963, 542, 0, 0));
            // A cross 30 pixels right of the aim gives a correction of -10 in X and none in Y.
            Assert.Equal("{\"X\":-10,\"Y\":0}", SetSXSYByCrossPoint(963, 542, 993, 542));
            Assert.Equal(0, SetSXSY(5, -3));
            Assert.Equal("{\"X\":5,\"Y\":-3}", GetSXSY());
            Assert.Equal(0, AdjustmentStop(settings));
            var saved = JsonConvert.DeserializeObject<AppConfig>(LoadConfiguration(settings));
            Assert.Equal(5, saved.Zone.SX);
            Assert.Equal(-3, saved.Zone.SY);
            // Malformed JSON makes AdjustmentStop fail with a nonzero code instead of saving.
            File.WriteAllText(Scene.AppFolder + "\\broken.cfg", "{");
            Assert.Equal(15, AdjustmentStop("broken.cfg"));
        }

        [Fact]
        public void PictureQualitySetAndReset()
        {
            Scene.Cameras("Quality Cam");
            Init(1);
            // Brightness is set to 200 by hand; contrast is set to 50 with auto on.
            Assert.Equal(0, SetVideoQuality(200, 0, 50, 1));
            var brightness = JsonConvert.DeserializeObject<CameraParam>(GetBrightness());
            var contrast = JsonConvert.DeserializeObject<CameraParam>(GetContrast());
            Assert.Equal(200m, brightness.Value);
            Assert.False(brightness.Auto);
            Assert.Equal(50m, contrast.Value);
            Assert.True(contrast.Auto);
            // A reset returns the default it puts back, 128 in the stub.
            Assert.Equal(128, ResetBrightness());
            Assert.Equal(128m, JsonConvert.DeserializeObject<CameraParam>(GetBrightness()).Value);
            Assert.Equal(128, ResetContrast());
            Assert.Equal(128m, JsonConvert.DeserializeObject<CameraParam>(GetContrast()).Value);
        }

        [Fact]
        public void Displays()
        {
            Assert.Equal(System.Windows.Forms.Screen.AllScreens.Length, GetDisplayNumber());
            Assert.Equal(JsonConvert.SerializeObject(new SBounds(System.Windows.Forms.Screen.AllScreens[0].Bounds)), GetDisplayParams(1));
            // Display numbers start at 1, so display 1 is AllScreens[0] and 0 gives an empty
            // string.
            Assert.Equal("", GetDisplayParams(0));
        }

        [Fact]
        public void DebugLog()
        {
            Scene.Cameras("Debug Cam");
            string log = Path.GetTempFileName();
            SetDebugFileName(log, 1);
            try
            {
                Init(1);
                GetCameraList();
            }
            finally
            {
                // Logging is turned off in finally so later tests never write to this temp file.
                SetDebugFileName("", 0);
            }
            string text = File.ReadAllText(log);
            Assert.Contains("*** Метод CreateGrabber ***", text);
            Assert.Contains("Получен список камер: Debug Cam", text);
        }

        [Fact]
        public void SaveTextFileDecodesPathAndText()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            Func<string, string> base64 = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            Init(1);
            Assert.Equal(0, SaveTextFile(base64(file), base64("Выстрел 1")));
            Assert.Equal("Выстрел 1", File.ReadAllText(file));
            Assert.Equal(23, SaveTextFile(base64(file), ""));
        }

        [Fact]
        public void KillServiceEndsTheRunner()
        {
            string runner = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "LaserRunner");
            Directory.CreateDirectory(Path.GetDirectoryName(runner));
            // A copy of sleep named LaserRunner gives KillService a process to find by that name.
            // The second call finds none and fails.
            File.Copy("/bin/sleep", runner);
            var process = Process.Start(runner, "60");
            Init(1);
            Assert.Equal(0, KillService("LaserRunner"));
            Assert.True(process.WaitForExit(5000));
            Assert.Equal(24, KillService("LaserRunner"));
        }

        [Fact]
        public void MessageTitlesFollowTheLanguage()
        {
            try
            {
                SLanguage.Interface = LanguageInterface.English;
                Assert.Equal("Error", SMessage.GetTitle(SMessage.MessageType.Error));
                SLanguage.Interface = LanguageInterface.Russian;
                Assert.Equal("Подтверждение операции", SMessage.GetTitle(SMessage.MessageType.Confirmation));
                SLanguage.Interface = LanguageInterface.Azerbaijani;
                Assert.Equal("Fəaliyyət tələb olunur", SMessage.GetTitle(SMessage.MessageType.Action));
            }
            finally
            {
                new SLanguage();
            }
        }

        [Fact]
        public void GrabberOwnedByTheCaller()
        {
            Scene.Cameras("Own Cam");
            var own = new VideoGrabber();
            var grabber = new SGrabber(false, true);
            Assert.True(grabber.ReinitGrabber(own, null, 3, new DetectionParam(), new DetectionZone()));
            Assert.Same(own, grabber.Grabber);
            Assert.Equal("Own Cam", grabber.CameraName);
            Assert.Equal(3, grabber.CPULoad);
            using (var logo = new Bitmap(20, 10))
                grabber.SetLogo(logo, TLogoLayout.lg_Center);
            Assert.True(own.LogoDisplayed);
            // Reinitialised on the same grabber, it handles each event once.
            Assert.True(grabber.ReinitGrabber(own, null, 3, new DetectionParam(), new DetectionZone()));
            int started = 0;
            grabber.SetupCameraParamsInControls = () => started++;
            Assert.True(grabber.Start(false));
            Assert.Equal(1, started);
            // The start delay works again after it was stopped.
            grabber.StopDelay();
            Assert.True(grabber.Start(true));
            grabber.Close();
            // Close keeps the caller's grabber rather than dropping or replacing it.
            Assert.Same(own, grabber.Grabber);
            Assert.Equal(SGrabber.SMode.Closed, grabber.Mode);
        }
    }
}

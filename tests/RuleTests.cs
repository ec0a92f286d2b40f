using System.Drawing;
using System.IO;
using Config;
using Game;
using VideoDetection;
using Xunit;

namespace LaserService.Tests
{
    /// <summary>The rules that the jobs rest on, straight to the classes.</summary>
    public class RuleTests
    {
        static DetectionZone Zone(params Point[] corners)
        {
            var zone = new DetectionZone { CameraResolution = new Size(640, 480) };
            zone.SetAllCoordinates(corners);
            zone.SetTargetRegion(Scene.Screen);
            return zone;
        }

        [Fact]
        public void ZoneMapsCameraToScreenAndBack()
        {
            var zone = Zone(new Point(100, 80), new Point(540, 80), new Point(580, 400), new Point(60, 400));
            // A cell's point is its top-left pixel; the mapping takes the cell's centre.
            Assert.Equal(new Point(0, 0), zone.GetTargetPoint(99, 79));
            Assert.Equal(new Point(1920, 1080), zone.GetTargetPoint(579, 399));
            Assert.Equal(new Point(960, 540), zone.GetTargetPoint(319, 239));
            // A round trip through camera space lands within 5 pixels across and 2 pixels down.
            var camera = zone.GetCameraPoint(new Point(480, 270));
            var back = zone.GetTargetPoint(camera.X, camera.Y);
            Assert.InRange(back.X, 475, 485);
            Assert.InRange(back.Y, 268, 272);
        }

        [Fact]
        public void ZoneHorizonIsLevelledOnlyWithinFiveDegrees()
        {
            // The top edge rises 10 pixels over 440, about 1.3 degrees, so it is levelled. Each
            // right corner takes the y of its left neighbour.
            var zone = Zone(new Point(100, 80), new Point(540, 90), new Point(580, 400), new Point(60, 404));
            Assert.True(zone.CorrectHorizon());
            Assert.Equal(80, zone[Coordinate.TopRight].Y);
            Assert.Equal(404, zone[Coordinate.BottomRight].Y);
            // The saved corners and the mapping follow the levelled edge.
            Assert.Equal(80, zone.Coordinates[Coordinate.TopRight].Y);
            Assert.Equal(new Point(1920, 1080), zone.GetTargetPoint(579, 403));
            // A 50 pixel rise over 440 is about 6.5 degrees, past the limit, so it is refused.
            Assert.False(Zone(new Point(100, 80), new Point(540, 130), new Point(580, 400), new Point(60, 400)).CorrectHorizon());
        }

        [Fact]
        public void DegenerateZoneIsCleared()
        {
            var zone = Zone(new Point(100, 80), new Point(540, 80), new Point(580, 400), new Point(60, 400));
            zone.SX = 7;
            zone.SetMinField(2);
            // Swapping the top corners makes the quad degenerate. The zone is cleared and SX
            // resets, but MinField is kept.
            Assert.False(zone.SetAllCoordinates(new[] { new Point(540, 80), new Point(100, 80), new Point(580, 400), new Point(60, 400) }));
            Assert.True(zone.IsEmpty);
            Assert.Equal(0, zone.SX);
            Assert.Equal(new Size(2, 2), zone.MinField);
            zone.Coordinates = null;
            Assert.False(zone.InitCoordinates());
            Assert.True(zone.IsEmpty);
        }

        [Fact]
        public void SensitivityMatrixMarksTheZoneCells()
        {
            var zone = new DetectionZone { CameraResolution = new Size(16, 8), SensitivityLevel = 7 };
            zone.SetAllCoordinates(new[] { new Point(4, 2), new Point(12, 2), new Point(12, 6), new Point(4, 6) });
            int across = 0, down = 0;
            // Across 8 and down 4 on a 16 by 8 camera make each cell 2 by 2 pixels, so corners x 4
            // to 12 and y 2 to 6 mark cells 2 to 5 of rows 1 and 2 with level 7. Rows are
            // separated by spaces.
            Assert.Equal("00000000 00777700 00777700 00000000", zone.GetSensitivityMatrix(ref across, ref down));
            Assert.Equal(8, across);
            Assert.Equal(4, down);
        }

        [Fact]
        public void DisabledGameRegionsComeFirst()
        {
            var zone = Zone(new Point(0, 0), new Point(640, 0), new Point(640, 480), new Point(0, 480));
            var regions = new[] { new GameRegion(Scene.Screen), new GameRegion(new Rectangle(100, 100, 200, 200)) { DisableDetection = true } };
            zone.SetupGameRegions(regions, Scene.Screen.Size, 2);
            // A point inside both regions gets -1, because the disabled region is checked first. A
            // point outside every region gets 0.
            Assert.Equal(-1, zone.ContainsInGameRegion(150, 150));
            Assert.Equal(1, zone.ContainsInGameRegion(50, 50));
            Assert.Equal(0, zone.ContainsInGameRegion(2000, 50));
            // Against a 960 by 540 base with factor 1, the full-screen region becomes 3840 by
            // 2160.
            zone.SetupGameRegions(regions, new Size(960, 540), 1);
            Assert.Equal(new Rectangle(0, 0, 3840, 2160), zone.GameRegions[0].Region);
        }

        [Fact]
        public void LogicWaitsOutTheDeadZone()
        {
            var logic = new DetectionLogic(1, 3, 0);
            logic.Prepare();
            // With a dead zone of 3, a shot at frame 1 blocks frames 2 to 4. Frame 5 is the first
            // one accepted again.
            Assert.True(logic.RunLogic(0, 1, 100, 100));
            Assert.False(logic.RunLogic(0, 2, 100, 100));
            Assert.False(logic.RunLogic(0, 4, 100, 100));
            Assert.True(logic.RunLogic(0, 5, 100, 100));
        }

        [Fact]
        public void LogicNeedsASteadySpotForThresholdFrames()
        {
            var logic = new DetectionLogic(1, 2, 3);
            logic.Prepare();
            // With a threshold of 3, a spot first seen at frame 1 fires at frame 4, not at frame
            // 3.
            Assert.False(logic.RunLogic(0, 1, 100, 100));
            Assert.False(logic.RunLogic(0, 3, 100, 100));
            Assert.True(logic.RunLogic(0, 4, 100, 100));
            // A spot that stays within the default radius of 50 is steady; one that reaches it is not.
            var near = new DetectionLogic(1, 2, 3);
            near.Prepare();
            Assert.False(near.RunLogic(0, 1, 100, 100));
            // This spot moved 20 pixels, inside the radius, so it still counts as steady.
            Assert.True(near.RunLogic(0, 4, 120, 100));
            var moved = new DetectionLogic(1, 2, 3);
            moved.Prepare();
            Assert.False(moved.RunLogic(0, 1, 100, 100));
            // An offset of (30, 40) is exactly 50 pixels away, which reaches the radius.
            Assert.False(moved.RunLogic(0, 4, 130, 140));
        }

        [Fact]
        public void LogicIgnoresAnotherChannelsShot()
        {
            var logic = new DetectionLogic(2, 2, 0);
            Assert.True(logic.RunLogic(0, 1, 100, 100));
            // A second channel's shot on the same frame at the same spot is ignored. A later frame
            // elsewhere is accepted.
            Assert.False(logic.RunLogic(1, 1, 100, 100));
            Assert.True(logic.RunLogic(1, 2, 500, 500));
        }

        [Fact]
        public void SimpleLogicEndsAutomaticFire()
        {
            var logic = new DetectionLogic(1, 2, 1);
            logic.Param.UseSimpleLogic = true;
            logic.Prepare();
            Assert.False(logic.RunLogic(0, 1, 100, 100));
            Assert.True(logic.RunLogic(0, 2, 100, 100));
            Assert.Equal(AutomationFireMode.RunOn, logic.Single.AutomaticFire);
            // The dead zone ends, then the spot misses twice: more misses than allowed end
            // automatic fire, and the next start resets it.
            Assert.False(logic.RunLogic(0, 4, 300, 300));
            Assert.False(logic.RunLogic(0, 5, 300, 300));
            Assert.False(logic.RunLogic(0, 6, 500, 500));
            Assert.Equal(AutomationFireMode.RunOn, logic.Single.AutomaticFire);
            Assert.False(logic.RunLogic(0, 7, 500, 500));
            Assert.False(logic.RunLogic(0, 8, 700, 700));
            Assert.Equal(AutomationFireMode.End, logic.Single.AutomaticFire);
            Assert.False(logic.RunLogic(0, 9, 700, 700));
            Assert.Equal(AutomationFireMode.Undefined, logic.Single.AutomaticFire);
        }

        [Fact]
        public void RightClickSendsTheRightButton()
        {
            // Down and up must both hit the same point, and no left button event may appear.
            string mouse = Scene.NativeStderr(() => SGrabber.RightClick(10, 20));
            Assert.Contains("RIGHTDOWN at 10,20", mouse);
            Assert.Contains("RIGHTUP at 10,20", mouse);
            Assert.DoesNotContain("LEFT", mouse);
        }

        [Fact]
        public void ParametersFallBackOutsideTheirRanges()
        {
            // Each value here is out of range. DeadZone falls to 2, channels to 1, Threshold to 0
            // and IndexCanny to its default.
            var param = new DetectionParam { DeadZone = 0, NumberOfChannels = 9, Threshold = 31, IndexCanny = 7 };
            Assert.Equal(2, param.DeadZone);
            Assert.Equal(1, param.NumberOfChannels);
            Assert.Equal(0, param.Threshold);
            Assert.Equal(Constants.DefaultIndexCanny, param.IndexCanny);
            param.NumberOfChannels = 4;
            // Simple logic forces a single channel, even after 4 were set.
            param.UseSimpleLogic = true;
            Assert.Equal(1, param.NumberOfChannels);
            // Level 10 falls back to the default, while 0 is kept.
            Assert.Equal(DetectionZone.DefaultSensitivityLevel, new DetectionZone { SensitivityLevel = 10 }.SensitivityLevel);
            Assert.Equal(0, new DetectionZone { SensitivityLevel = 0 }.SensitivityLevel);
        }

        [Fact]
        public void CoordinateAndAxisNames()
        {
            Assert.Equal("C", Coordinate.Get("c").ToString());
            // An empty name falls back to A, and a null axis name falls back to X.
            Assert.Equal("A", Coordinate.Get("").ToString());
            Assert.Equal("C", Coordinate.DetectCoordinate("B011_relRightDown_").ToString());
            Assert.Equal("BY", (Coordinate)Coordinate.TopRight + (Axis)Axis.Get("y"));
            Assert.Equal("D", ((Coordinate)Coordinate.BottomLeft).ToString());
            Assert.Equal(Coordinate.D, (int)Coordinate.GetSymmetricInRectangle(Coordinate.Min, Axis.X));
            Assert.Equal("X", Axis.Get(null).ToString());
        }

        [Fact]
        public void GameRegionCopyClampsNegatives()
        {
            // Negative x and width are clamped to 0 in the copy, and the disable flag carries
            // over.
            var copy = new GameRegion(new GameRegion(new Rectangle(-5, 10, -3, 20)) { DisableDetection = true });
            Assert.Equal(new Rectangle(0, 10, 0, 20), copy.Region);
            Assert.True(copy.DisableDetection);
        }

        [Fact]
        public void AppConfigDefaultsWhenNoFileExists()
        {
            string file = Scene.AppFolder + "\\defaults.cfg";
            // The file is deleted first, so Load has to build the defaults and write them out.
            File.Delete(file);
            var config = AppConfig.Load("defaults.cfg");
            Assert.Equal(Constants.DefaultCPULoad, config.CPULoad);
            Assert.Equal(Constants.DefaultTargetScreenWidth, config.TargetScreenWidth);
            Assert.Equal(Constants.DefaultDistanceToScreen, config.DistanceToScreen);
            Assert.Equal(Constants.DefaultIndexCanny, config.Logic.IndexCanny);
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void BoundsFromBadJsonAreEmpty()
        {
            // Unparsable JSON yields an empty rectangle rather than an exception.
            Assert.Equal(Rectangle.Empty, SBounds.GetRectangle("{not json"));
            Assert.Equal(new Rectangle(1, 2, 3, 4), SBounds.GetRectangle("{\"X\":1,\"Y\":2,\"Width\":3,\"Height\":4}"));
        }

        [OpenCvFact]
        public void ShapeDropsTheBendOfAnEdge()
        {
            // Each run uses a fresh folder, so an earlier CalibrationResult.png cannot satisfy the
            // last assert.
            string folder = Path.Combine(Path.GetTempPath(), "shape-" + System.Guid.NewGuid().ToString("N"));
            Scene.Draw(folder + "/frame1.png", 640, 480, null);
            Scene.Draw(folder + "/frame2.png", 640, 480, g => Scene.Fill(g, 220,
                new Point(60, 60), new Point(320, 42), new Point(580, 60), new Point(580, 420), new Point(60, 420)));
            var corners = DetectionShape.DetectPolygon(folder + "/frame1.png", folder + "/frame2.png", 2);
            var expected = new[] { new Point(60, 63), new Point(577, 60), new Point(580, 417), new Point(63, 420) };
            Assert.Equal(4, corners.Length);
            for (int i = 0; i < 4; i++)
            {
                Assert.InRange(corners[i].X, expected[i].X - 3, expected[i].X + 3);
                Assert.InRange(corners[i].Y, expected[i].Y - 3, expected[i].Y + 3);
            }
            Assert.True(File.Exists(folder + "/CalibrationResult.png"));
        }
    }
}

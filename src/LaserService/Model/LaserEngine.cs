/*
 * Wraps one SGrabber held in _engine and exposes its camera, calibration, coordinate-correction
 * and session operations as methods that return a status code, a JSON string, a number or null
 * instead of throwing. CreateGrabber must run first, because every other method checks _engine,
 * and most also require IsValid through CheckEngine. A typical flow selects and loads a camera
 * (SetCamera, LoadCameraConfiguration), calibrates the detection zone (CalibrationStart,
 * CalibrationShot, CalibrationEnd) or loads it (PrepareGrabber, PrepareGrabberExt), and then runs
 * StartSession and StopSession. Calibration images and camera .cfg files are built as paths under
 * Config.Constants.APPDIR in the AppName subfolder. The AppConfig file named by each caller is
 * loaded and saved again by several methods. Diagnostic text goes to the shared DebugFileName.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using VideoDetection;
using VidGrabNoForm;
using Config;
using Game;
using LaserService.Extensions;

namespace LaserService.Model
{
    /// <summary>
    /// Each instance owns at most one grabber at a time in _engine, and CreateGrabber replaces it.
    /// Camera objects, zone objects and the temporary resolution result are all reached through
    /// that one field.
    /// </summary>
    public class LaserEngine
    {
        #region Constants

        /// <summary>
        /// Entries are picked by casting Calibration members (Frame1, Frame2, DetectionZone,
        /// Screenshot) to an index, and CalibrationShot picks them by step - 1. Reordering the
        /// array therefore changes which file each member and each step refers to. CalibrationStart
        /// deletes every file listed here.
        /// </summary>
        public readonly string[] ClbImageFile = new string[]
        {
            "clbImageFrame1.jpg",
            "clbImageFrame2.jpg",
            "CalibrationZone.png",
            "CalibrationResult.png",
            "Screenshot.jpg"
        };

        /// <summary>
        /// Every image and camera .cfg path in this class is built as APPDIR + "\" + AppName + "\"
        /// + file name, so this value names the working subfolder.
        /// </summary>
        public readonly string AppName = Constants.AppName;
        public readonly string RunnerName = "LaserRunner";
        public readonly Color DefaultBackColor = Color.White;
        /// <summary>
        /// DrawZone outlines an active zone with this colour at DefaultBorderSizeNormal (4 px), and
        /// an inactive one with DefaultBorderColorInactive at DefaultBorderSizeSmall (2 px).
        /// </summary>
        public readonly Color DefaultBorderColor = Color.Green;
        public readonly Color DefaultBorderColorInactive = Color.Gray;
        /// <summary>
        /// Used by DrawZone with alpha 64 out of 255, roughly 25% opacity, to tint the inside of an
        /// active zone.
        /// </summary>
        public readonly Color DefaultMaskColor = Color.Yellow;
        public const int DefaultBorderSizeLarge = 6;
        public const int DefaultBorderSizeNormal = 4;
        public const int DefaultBorderSizeSmall = 2;
        public const int DefaultCannyIndex = 1;

        #endregion

        /// <summary>
        /// Starts true, so PrepareGrabberExt returns SYSTEM_NotRegistered until CreateGrabber has
        /// run with checkRegistrationResult set to true.
        /// </summary>
        private bool _demoMode = true;
        /// <summary>
        /// Null until CreateGrabber constructs an SGrabber. It is assigned as soon as construction
        /// succeeds, before InitGrabber runs.
        /// </summary>
        private SGrabber _engine;
        private Process _process;
        /// <summary>
        /// Handoff slot between OnVideoDeviceSelected and GetResolutionList. Null means no result
        /// yet, and an empty string means the device reported no resolution list.
        /// </summary>
        private string _tempResult;

        /// <summary>
        /// Static, so every LaserEngine instance writes to the same log file. When it is null or
        /// empty, DebugOut and DebugTitle do nothing.
        /// </summary>
        public static string DebugFileName;

        public LaserEngine() {}

        #region Public methods
        #region Adjustment

        /// <summary>
        /// Runs StartSession in Adjustment mode. The matching AdjustmentStop is the call that
        /// writes the correction offset back to the configuration file.
        /// </summary>
        public SGrabber.StatusCode AdjustmentStart(string fileName)
        {
            return StartSession(fileName, SGrabber.SMode.Adjustment);
        }

        /// <summary>
        /// StopSession in Adjustment mode stops the grabber and persists the current SX/SY of the
        /// zone into the AppConfig at fileName.
        /// </summary>
        public SGrabber.StatusCode AdjustmentStop(string fileName)
        {
            return StopSession(fileName, SGrabber.SMode.Adjustment);
        }
        #endregion

        #region Coordinates

        /// <summary>
        /// The existence of the zone is the only precondition. The coordinates come from the static
        /// SGrabber.GetCursorPosition, not from the zone, and are returned as SPoint JSON.
        /// </summary>
        public string GetXY()
        {
            DebugTitle("GetXY");
            if (_engine?.Zone == null)
            {
                DebugOut("Зона обнаружения не существует");
                return null;
            }
            string result = JsonConvert.SerializeObject(new SPoint(SGrabber.GetCursorPosition()));
            DebugOut("Получены кооридинаты выстрела: " + result);
            return result;
        }

        /// <summary>
        /// Converts a target-space point into camera space with GetCameraPoint, shifts it there by
        /// (sx, sy), and maps the shifted camera point back with GetTargetPoint. For example, if
        /// (x, y) maps to camera (100, 50) and the correction is (3, -2), the result is the target
        /// point for camera (103, 48). The zone's stored SX/SY are neither read nor changed here.
        /// </summary>
        public string GetXYExt(int x, int y, int sx, int sy)
        {
            DebugTitle("GetXYExt");
            if (_engine?.Zone == null)
            {
                DebugOut("Зона обнаружения не существует");
                return null;
            }
            DebugOut($"Начальные кооридинаты выстрела: {x},{y}, поправка {sx}, {sy}");
            var zone = _engine.Zone;
            var cp = zone.GetCameraPoint(new Point(x, y));
            var tp = zone.GetTargetPoint(cp.X + sx, cp.Y + sy);
            var result = JsonConvert.SerializeObject(new SPoint(tp));
            DebugOut("Получены кооридинаты скорректированного выстрела: " + result);
            return result;
        }

        /// <summary>
        /// Returns the offset currently held by the zone as SPoint JSON, or null when there is no
        /// grabber or zone.
        /// </summary>
        public string GetXYCorrection()
        {
            DebugTitle("GetXYCorrection");
            if (_engine?.Zone == null)
            {
                DebugOut("Зона обнаружения не существует");
                return null;
            }
            string result = JsonConvert.SerializeObject(new SPoint(_engine.Zone.SX, _engine.Zone.SY));
            DebugOut("Получена поправка: " + result);
            return result;
        }

        /// <summary>
        /// Changes only the in-memory zone. The values reach disk when StopSession runs in
        /// Adjustment mode, or when SetDetectionZone or CalibrationEnd save a copy of the zone. A
        /// missing zone is reported as GRABBER_WrongZoneCoordinates.
        /// </summary>
        public SGrabber.StatusCode SetXYCorrection(int sx, int sy)
        {
            DebugTitle("SetXYCorrection");
            if (_engine?.Zone == null)
            {
                DebugOut("Зона обнаружения не существует");
                return SGrabber.StatusCode.GRABBER_WrongZoneCoordinates;
            }
            _engine.Zone.SX = sx;
            _engine.Zone.SY = sy;
            DebugOut($"Установлена поправка: {sx}, {sy}");
            return SGrabber.StatusCode.NoError;
        }

        /// <summary>
        /// Both points arrive in target coordinates and are converted to camera space. The offset
        /// is the aim (cross) point minus the actual hit. For example, a cross at camera (200, 120)
        /// and a hit at (195, 124) give SX = 5 and SY = -4. The previous SX/SY are replaced, not
        /// accumulated, and the new values are returned as JSON.
        /// </summary>
        public string SetXYCorrectionByCrossPoint(int cross_x, int cross_y, int x, int y)
        {
            DebugTitle("SetXYCorrectionByCrossPoint");
            if (_engine?.Zone == null)
            {
                DebugOut("Зона обнаружения не существует");
                return null;
            }
            var zone = _engine.Zone;
            var cp = new Point(cross_x, cross_y);
            var ap = new Point(x, y);
            var cap = zone.GetCameraPoint(ap);
            var ccp = zone.GetCameraPoint(cp);
            zone.SX = ccp.X - cap.X;
            zone.SY = ccp.Y - cap.Y;
            string result = JsonConvert.SerializeObject(new SPoint(zone.SX, zone.SY));
            DebugOut("Получена поправка: " + result);
            return result;
        }
        #endregion

        #region DetectionZone

        /// <summary>
        /// The demo flag is set before construction, so it reflects the argument even when the
        /// constructor throws. NoError is returned only when InitGrabber reports success. An
        /// exception or a false result both map to GRABBER_NotExist.
        /// </summary>
        public SGrabber.StatusCode CreateGrabber(bool checkRegistrationResult)
        {
            DebugTitle("CreateGrabber");
            _demoMode = !checkRegistrationResult;
            try
            {
                // Hands this class's logger to the grabber through its DebugOut property, so both
                // write to DebugFileName.
                _engine = new SGrabber(false, checkRegistrationResult)
                {
                    DebugOut = DebugOut
                };
                // Subscribed before InitGrabber. Device changes made later through SetCamera can
                // then reach OnVideoDeviceSelected, which GetResolutionList waits on.
                _engine.Grabber.OnVideoDeviceSelected += OnVideoDeviceSelected;
                if (_engine.InitGrabber())
                {
                    DebugOut($"Граббер создан, состояние: {_engine.IsValid}, статус лицензии: {_engine.IsValidLicense}");
                    return SGrabber.StatusCode.NoError;
                }
            }
            catch (Exception ex)
            {
                DebugOut("Ошибка создания граббера: " + ex.Message);
            }
            return SGrabber.StatusCode.GRABBER_NotExist;
        }

        /// <summary>
        /// Creates the camera and starts preview when needed, then captures one frame synchronously
        /// into the Frame1 image. DrawZone overlays the zone on that image and writes the result to
        /// the DetectionZone image. The engine is stopped on both the success and the failure path.
        /// A drawing failure is only logged, so only a failed capture returns
        /// CAM_VideoGraberrError.
        /// </summary>
        public SGrabber.StatusCode DrawDetectionZone(bool active)
        {
            DebugTitle("DrawDetectZone");
            var result = CheckEngine();
            if (result != SGrabber.StatusCode.NoError)
                return result;
            if (_engine.Camera == null)
            {
                _engine.CreateCamera();
                DebugOut("Создан экземпляр видеокамеры");
            }
            if (_engine.Grabber.CurrentState != TCurrentState.cs_Preview)
            {
                _engine.Start(false);
                DebugOut("Включен режим превью");
            }
            // With no coordinates set, the zone is widened to the full camera resolution so that a
            // frame-sized outline can still be drawn.
            if (_engine.Zone.IsEmpty)
                _engine.Zone.SetMaxZone(_engine.CameraResolution);
            DebugOut($"Выполнение снимка экрана в режиме active = {active}");
            string fileName = Config.Constants.APPDIR + $"\\{AppName}\\" + ClbImageFile[(int)Calibration.Frame1];
            DebugOut("Сохранение в файл " + fileName);
            if (_engine.Grabber.CaptureFrameSyncTo(TFrameCaptureDest.fc_JpegFile, fileName))
            {
                // Waits 500 ms after the synchronous capture before DrawZone reads the saved JPEG
                // back from disk.
                Thread.Sleep(500);
                DebugOut("Файл снимка экрана " + fileName + " успешно сохранен");
                if (DrawZone(fileName, active))
                {
                    DebugOut("Зона обнаружения успешно отрисована на снимке экрана");
                }
                else
                {
                    DebugOut("Не удалось отрисовать зону обнаружения на снимке экрана");
                }
                _engine.Stop();
                return SGrabber.StatusCode.NoError;
            }
            DebugOut("Не удалось произвести снимок экрана - ошибка в методе CaptureFrameSyncTo");
            _engine.Stop();
            return SGrabber.StatusCode.CAM_VideoGraberrError;
        }

        /// <summary>
        /// Returns the zone's Coordinates array serialized as JSON, or null when there is no
        /// grabber or zone.
        /// </summary>
        public string GetDetectionZone()
        {
            DebugTitle("GetDetectionZone");
            if (_engine?.Zone == null)
            {
                DebugOut("Зона обнаружения не существует");
                return null;
            }
            string result = JsonConvert.SerializeObject(_engine.Zone.Coordinates);
            DebugOut("Кооридинаты зоны обнаружения: " + result);
            return result;
        }

        /// <summary>
        /// Requires exactly four points; a null array fails the same test because null?.Length is
        /// not 4. Only _engine must exist here, and IsValid is not checked. The points are applied
        /// first. CorrectHorizon runs only when SetAllCoordinates succeeds, because &amp;&amp;
        /// short-circuits, and both must return true. After that, the logic parameters, a copy of
        /// the zone and the CPU load are written into the AppConfig at fileName.
        /// </summary>
        public SGrabber.StatusCode SetDetectionZone(SPoint[] points, string fileName)
        {
            DebugTitle("SetDetectionZone");
            if (points?.Length != 4)
            {
                DebugOut("Передан недопустимый массив координат зоны обнаружения");
                return SGrabber.StatusCode.GRABBER_WrongZoneCoordinates;
            }
            DebugOut("Переданы координаты зоны обнаружения: " + points[0].XY + ", " + points[1].XY + ", " + points[2].XY + ", " + points[3].XY);
            if (_engine == null)
                return SGrabber.StatusCode.GRABBER_NotExist;
            var zone = _engine.Zone;
            // Each SPoint is turned into a System.Drawing.Point through its explicit conversion
            // before the zone validates the four corners.
            if (zone.SetAllCoordinates(points.Select(p => (Point) p).ToArray()) && zone.CorrectHorizon())
            {
                DebugOut("Установлены координаты зоны обнаружения: " + zone.Coordinates[0].XY + ", " + zone.Coordinates[1].XY +
                         ", " + zone.Coordinates[2].XY + ", " + zone.Coordinates[3].XY);
                // Failures to load or save the configuration are only logged. The method still
                // returns NoError because the in-memory zone is already set.
                var config = AppConfig.Load(fileName);
                if (config != null)
                {
                    config.Logic = new DetectionParam(_engine.Logic.Param);
                    config.Zone = new DetectionZone(_engine.Zone);
                    config.CPULoad = _engine.CPULoad;
                    if (config.Save())
                    {
                        DebugOut("Файл конфигурации " + fileName + " успешно записан");
                    }
                    else
                    {
                        DebugOut("Ошибка записи файла конфигурации " + fileName);
                    }
                }
                else
                {
                    DebugOut("Ошибка чтения файла конфигурации " + fileName);
                }
                return SGrabber.StatusCode.NoError;
            }
            DebugOut("Координаты зоны обнаружения не установлены");
            return SGrabber.StatusCode.GRABBER_WrongZoneCoordinates;
        }
        #endregion

        #region Engine services

        /// <summary>
        /// After CheckEngine, LoadAllConfiguration reads the AppConfig and then the camera file it
        /// names, which may replace _engine.Camera. SetupGrabber is then given that camera and the
        /// configured CPU load.
        /// </summary>
        public SGrabber.StatusCode PrepareGrabber(string fileName)
        {
            DebugTitle("PrepareGrabber");
            var result = CheckEngine();
            if (result != SGrabber.StatusCode.NoError)
                return result;
            DebugOut("Вложенный вызов LoadAllConfiguration");
            var config = LoadAllConfiguration(fileName);
            if (config == null)
                return SGrabber.StatusCode.GRABBER_ErrorLoadConfiguration;
            DebugOut("Выполнение инициализации граббера...");
            if (_engine.SetupGrabber(_engine.Camera, config.CPULoad))
            {
                DebugOut("Граббер успешно проиниициализирован");
            }
            else
            {
                DebugOut("Ошибка иниициализации граббера");
            }
            DebugOut($"Статус граббера: {_engine.IsValid}");
            // The result depends on IsValid after setup, not on what SetupGrabber returned. A
            // setup call reported as failed can still yield NoError if the grabber ends up valid.
            return _engine.IsValid ? SGrabber.StatusCode.NoError : SGrabber.StatusCode.CAM_ErrorDriverInitialization;
        }

        /// <summary>
        /// Same loading and setup as PrepareGrabber, but it refuses in demo mode and goes on to
        /// prepare detection. It rebuilds DetectionLogic from the config and refreshes the config
        /// zone's resolution, minimum field and coordinates, then saves the file. It copies the
        /// offset, sensitivity and corners into the live zone and installs a single game region
        /// covering the display rectangle parsed from data. It succeeds only when
        /// CalculateSensitivity, CorrectHorizon and IsValid all hold.
        /// </summary>
        public SGrabber.StatusCode PrepareGrabberExt(string data, string fileName)
        {
            DebugTitle("PrepareGrabberExt");
            if (_demoMode)
            {
                DebugOut("Программма не зарегистрирована");
                return SGrabber.StatusCode.SYSTEM_NotRegistered;
            }
            var result = CheckEngine();
            if (result != SGrabber.StatusCode.NoError)
                return result;
            DebugOut("Вложенный вызов LoadAllConfiguration");
            var config = LoadAllConfiguration(fileName);
            if (config == null)
                return SGrabber.StatusCode.GRABBER_ErrorLoadConfiguration;
            DebugOut("Выполнение инициализации граббера...");
            if (_engine.SetupGrabber(_engine.Camera, config.CPULoad))
            {
                DebugOut("Граббер успешно проиниициализирован");
                // The display rectangle is parsed from data only after setup has succeeded. Its
                // format is whatever SBounds.GetRectangle accepts.
                var targetRegion = SBounds.GetRectangle(data);
                _engine.Logic = new DetectionLogic(config.Logic.NumberOfChannels, config.Logic.DeadZone, config.Logic.Threshold);
                var cfgZone = config.Zone;
                cfgZone.CameraResolution = _engine.Camera.Resolution;
                cfgZone.ResolutionIndex = _engine.Camera.ResolutionIndex;
                cfgZone.SetMinField(Direction.None);
                cfgZone.InitCoordinates();
                // The file is written at this point, so the SetTargetRegion call made on cfgZone
                // later in this method changes only the loaded object.
                config.Save();
                var zone = _engine.Zone;
                zone.SetMinField(Direction.None);
                zone.SX = cfgZone.SX;
                zone.SY = cfgZone.SY;
                zone.SensitivityLevel = cfgZone.SensitivityLevel;
                // An empty stored zone falls back to the whole camera frame. Otherwise the saved
                // pixel corners become the live detection quadrilateral.
                if (cfgZone.IsEmpty)
                    zone.SetMaxZone(_engine.CameraResolution);
                else
                {
                    zone.SetAllCoordinates(cfgZone.Pixels);
                }
                // The whole target rectangle is a single game region. SetupGameRegions receives
                // the region array, the target size and a count of 1 to match that array.
                var regions = new GameRegion[] {new GameRegion(targetRegion)};
                zone.SetTargetRegion(targetRegion);
                zone.SetupGameRegions(regions, targetRegion.Size, 1);
                cfgZone.SetTargetRegion(targetRegion);
                DebugOut($"Разрешение видеокамеры: {zone.CameraResolution.Width} x {zone.CameraResolution.Height}");
                DebugOut($"Координаты зоны обнаружения: {zone.Coordinates[0].XY}, {zone.Coordinates[1].XY}, {zone.Coordinates[2].XY}, {zone.Coordinates[3].XY}");
                DebugOut($"Размеры целевой зоны: {zone.TargetWidth} x {zone.TargetHeight}");
                DebugOut($"Координаты положения целевой зоны: [{zone.TargetX}, {zone.TargetY}]");
                DebugOut($"Игровое пространство: {regions[0].Location.X}, {regions[0].Location.Y} Размеры {regions[0].Size.Width}, {regions[0].Size.Height}");
                DebugOut($"Поправка: {zone.SX} x {zone.SY}");
                DebugOut($"Минимальное поле: {zone.MinFieldWidth} x {zone.MinFieldHeight}");
                DebugOut($"Логика: порог {_engine.Logic.Param.Threshold}, мертвая зона {_engine.Logic.Param.DeadZone}");
                // CorrectHorizon is evaluated only after the sensitivity matrix is built. When
                // both succeed but IsValid is false, control falls out of the if block and the
                // driver-initialization error at the end is returned.
                if (_engine.CalculateSensitivity() && zone.CorrectHorizon())
                {
                    DebugOut("Матрица чувствительности рассчитана успешно");
                    if (_engine.IsValid)
                    {
                        DebugOut("Граббер в режиме обнаружения запущен успешно");
                        return SGrabber.StatusCode.NoError;
                    }
                }
                else
                {
                    DebugOut("Ошибка рассчета матрицы чувствительности. Возможно, не горизонтальны основание и вершина трапеции");
                    return SGrabber.StatusCode.CAM_WrongDetectionParams;
                }
                
            }
            // Reached when SetupGrabber fails, or when the grabber is still invalid after a
            // successful sensitivity calculation.
            DebugOut("Ошибка иниициализации граббера");
            return SGrabber.StatusCode.CAM_ErrorDriverInitialization;
        }

        /// <summary>
        /// Any CheckEngine failure is reported as CAM_ErrorStart rather than the specific code.
        /// SetCamera switches to the named device, stopping an active preview first, and
        /// Start(false) then runs it. If applying brightness and contrast fails afterwards, it is
        /// only logged. Otherwise the grabber's own Status is returned.
        /// </summary>
        public SGrabber.StatusCode StartPreview(string camera)
        {
            DebugTitle("StartPreview");
            var result = CheckEngine();
            if (result != SGrabber.StatusCode.NoError)
                return SGrabber.StatusCode.CAM_ErrorStart;
            if (SetCamera(camera) && _engine.Start(false))
            {
                if (_engine.Camera.SetVideoQuality(_engine.Grabber, true))
                    DebugOut($"Установлены яркость {_engine.Camera.VideoQuality[TVideoQuality.vq_Brightness].Value} и контрастность {_engine.Camera.VideoQuality[TVideoQuality.vq_Contrast].Value}");
                DebugOut("Камера " + _engine.CameraName + " успешно включена");
                return SGrabber.StatusCode.NoError;
            }

            DebugOut($"Не удалось включить камеру {_engine.CameraName}: статус {_engine.Status}");
            return _engine.Status;
        }

        /// <summary>
        /// Only the grabber's existence is checked, so preview can be stopped even when IsValid is
        /// false.
        /// </summary>
        public SGrabber.StatusCode StopPreview()
        {
            DebugTitle("StopPreview");
            if (_engine == null)
            {
                DebugOut("Grabber не существует");
                return SGrabber.StatusCode.GRABBER_NotExist;
            }
            _engine.Stop();
            DebugOut("Камера " + _engine.CameraName + " успешно выключена");
            return SGrabber.StatusCode.NoError;
        }

        /// <summary>
        /// Starts preview if it is not running and applies the stored brightness and contrast at
        /// that point. It then captures one JPEG frame to the Screenshot file and returns that
        /// path, or null on any failure. Unlike DrawDetectionZone, it leaves preview running
        /// afterwards.
        /// </summary>
        public string WriteScreenshot()
        {
            DebugTitle("WriteScreenshot");
            var result = CheckEngine();
            if (result != SGrabber.StatusCode.NoError)
                return null;
            var grabber = _engine.Grabber;
            if (grabber.CurrentState != TCurrentState.cs_Preview)
            {
                _engine.Start(false);
                DebugOut("Для видеокамеры " + _engine.CameraName + " включен режим превью");
                if (_engine.Camera.SetVideoQuality(grabber, true))
                    DebugOut($"Установлены яркость {_engine.Camera.VideoQuality[TVideoQuality.vq_Brightness].Value} и контрастность {_engine.Camera.VideoQuality[TVideoQuality.vq_Contrast].Value}");
            }
            DebugOut("Выполнение снимка экрана");
            string fileName = Config.Constants.APPDIR + $"\\{AppName}\\" + ClbImageFile[(int)Calibration.Screenshot];
            if (grabber.CaptureFrameSyncTo(TFrameCaptureDest.fc_JpegFile, fileName))
            {
                DebugOut("Снимок экрана успешно записан в файл " + fileName);
                return fileName;
            }
            DebugOut("Не удалось записать снимок экрана в файл " + fileName);
            return null;
        }

        #endregion
        #region Calibration

        /// <summary>
        /// Clears earlier calibration images, loads the AppConfig and the camera file it names,
        /// sets up the grabber and DetectionLogic, and prepares the zone with the camera
        /// resolution, a 2x2 minimum field and the display rectangle from data. It then starts
        /// preview with focus and video quality applied. CalibrationEnd later reads the Frame1 and
        /// Frame2 images, so those must be written again by CalibrationShot calls after this method
        /// has deleted the old ones.
        /// </summary>
        public SGrabber.StatusCode CalibrationStart(string data, string fileName)
        {
            DebugTitle("CalibrationStart");
            var result = CheckEngine();
            if (result != SGrabber.StatusCode.NoError)
                return result;
            try
            {
                // The try wraps the whole loop, so one failed delete silently stops the remaining
                // deletions. File.Delete does not throw for a file that does not exist.
                foreach (var file in ClbImageFile)
                {
                    // Удаление всех файлов изображения, полученных во время предыдущей калибровки
                    File.Delete(Config.Constants.APPDIR + $"\\{AppName}\\" + file);
                }
            }
            catch { }
            DebugOut("Передано положение и разрешение изображения на дисплее: " + data);
            var targetRegion = SBounds.GetRectangle(data);
            DebugOut("Начало автоматической калибровки...");
            // Загрузка файла конфигурации
            var config = AppConfig.Load(fileName);
            if (config == null)
            {
                DebugOut("Не удалось считать файл конфигурации");
                return SGrabber.StatusCode.GRABBER_ErrorLoadConfiguration;
            }
            DebugOut("Считан файл конфигурации " + fileName);
            // Считывание параметров инициализации видеокамеры
            DebugOut("Внутренний вызов LoadCameraConfiguration");
            if (LoadCameraConfiguration(config.Camera) != SGrabber.StatusCode.NoError)
            {
                DebugOut("Не удалось считать файл конфигурации видеокамеры");
                return SGrabber.StatusCode.CAM_ErrorLoadConfiguration;
            }
            DebugOut("Инициализация граббера...");
            var grabber = _engine.Grabber;
            if (!_engine.SetupGrabber(_engine.Camera, config.CPULoad))
            {
                DebugOut("Не удалось запустить граббер для калибровки тира");
                return SGrabber.StatusCode.CAM_ErrorInitialization;
            }
            _engine.Logic = new DetectionLogic(config.Logic.NumberOfChannels, config.Logic.DeadZone, config.Logic.Threshold);
            // Параметры зоны обнаружения
            config.Zone.CameraResolution = _engine.Camera.Resolution;
            // Calibration uses a fixed 2x2 minimum field. PrepareGrabberExt instead calls
            // SetMinField(Direction.None).
            config.Zone.MinField = new Size(2, 2);
            config.Zone.SetTargetRegion(targetRegion);
            _engine.Zone = config.Zone;
            var zone = _engine.Zone;
            if (zone != null)
            {
                DebugOut($"Установлено разрешение видеокамеры {_engine.CameraResolution.Width} x {_engine.CameraResolution.Height}");
                // Applied again to the zone read back from the engine, so the region is present
                // whatever the Zone setter stores.
                zone.SetTargetRegion(targetRegion);
                DebugOut($"Установлены размеры экрана {targetRegion.Width} x {targetRegion.Height}");
            }
            else
            {
                DebugOut("В файле конфигурации не заданы параметры зоны обнаружения");
            }
            if (_engine.Start(false))
            {
                // The focus control is touched only when the device reports it as settable.
                // Otherwise calibration continues with the camera's current focus.
                bool isAutofocusAvailable = grabber.IsCameraControlSettingAvailable(TCameraControl.cc_Focus);
                // выключение автофокуса камеры
                if (isAutofocusAvailable)
                {
                    grabber.SetCameraControl(TCameraControl.cc_Focus, false, true, 0);
                    DebugOut("Выключена автофокусировка видеокамеры");
                }
                else
                {
                    DebugOut("Автофокусировка видеокамеры недоступна для установки");
                }
                if (_engine.Camera.SetVideoQuality(grabber ,true))
                    DebugOut($"Установлены яркость {_engine.Camera.VideoQuality[TVideoQuality.vq_Brightness].Value} и контрастность {_engine.Camera.VideoQuality[TVideoQuality.vq_Contrast].Value}");
                return SGrabber.StatusCode.NoError;
            }
            DebugOut("Не удалось запустить граббер для калибровки тира"); 
            return SGrabber.StatusCode.CAM_ErrorInitialization;
        }

        /// <summary>
        /// step is 1-based: step 1 writes clbImageFrame1.jpg and step 2 writes clbImageFrame2.jpg.
        /// Valid values are 1 to 5; anything else throws IndexOutOfRangeException when the array is
        /// indexed. Preview is restarted if needed. After a successful capture it keeps running for
        /// the next step, while a failed capture stops the engine.
        /// </summary>
        public SGrabber.StatusCode CalibrationShot(int step)
        {
            DebugTitle("CalibrationShot");
            var result = CheckEngine();
            if (result != SGrabber.StatusCode.NoError)
                return result;
            var grabber = _engine.Grabber;
            if (grabber.CurrentState != TCurrentState.cs_Preview)
            {
                _engine.Start(false);
                DebugOut("Включен режим превью");
                if (_engine.Camera.SetVideoQuality(grabber, true))
                    DebugOut($"Установлены яркость {_engine.Camera.VideoQuality[TVideoQuality.vq_Brightness].Value} и контрастность {_engine.Camera.VideoQuality[TVideoQuality.vq_Contrast].Value}");
            }
            DebugOut($"Выполнение снимка экрана - этап {step}");
            string fileName = Config.Constants.APPDIR + $"\\{AppName}\\" + ClbImageFile[step - 1];
            if (grabber.CaptureFrameSyncTo(TFrameCaptureDest.fc_JpegFile, fileName))
            {
                DebugOut("Файл снимка экрана " + fileName + " успешно сохранен");
                return SGrabber.StatusCode.NoError;
            }
            _engine.Stop();
            DebugOut("Ошибка записи калибровочного изображения в файл " + fileName);
            return SGrabber.StatusCode.SYSTEM_ErrorWriteFile;
        }

        /// <summary>
        /// Stops capture, then has DetectionShape.DetectPolygon compare the Frame1 and Frame2
        /// images with the given Canny index. The result becomes the zone corners if
        /// SetAllCoordinates accepts it. If the top and bottom edges pass CorrectHorizon, the
        /// logic, zone and CPU load are saved to the AppConfig at fileName. Any exception during
        /// detection or saving maps to CAM_ErrorInitialization.
        /// </summary>
        public SGrabber.StatusCode CalibrationEnd(int cannyIndex, string fileName)
        {
            DebugTitle("CalibrationEnd");
            var result = CheckEngine();
            if (result != SGrabber.StatusCode.NoError)
                return result;
            DebugOut("Завершение автоматической калибровки...");
            var zone = _engine.Zone;
            DebugOut($"Разрешение изображения на экране: {zone.TargetWidth} : {zone.TargetHeight}");
            // Stopped before the frames are read, so no further capture writes to them while
            // DetectPolygon uses them.
            _engine.Stop();
            try
            {
                DebugOut("Определение границ изображения");
                DebugOut($"Парамерты расчета: Camera Resolution = {zone.CameraWidth}:{zone.CameraHeight}, Field = {zone.MinFieldWidth}:{zone.MinFieldHeight}");
                var points = DetectionShape.DetectPolygon(Config.Constants.APPDIR + $"\\{AppName}\\" + ClbImageFile[(int)Calibration.Frame1],
                    Config.Constants.APPDIR + $"\\{AppName}\\" + ClbImageFile[(int)Calibration.Frame2],
                    cannyIndex);
                // A result that is not four points is only logged here. Whether it is acceptable
                // is decided by SetAllCoordinates below.
                if (points?.Length != 4)
                    DebugOut($"Ошибка функции DetectPolygon. Canny Index = {cannyIndex}, Error = {DetectionShape.ErrorMessage}");
                else
                {
                    DebugOut($"Обнаружены границы экрана: {points[0].X}:{points[0].Y}, {points[1].X}:{points[1].Y}, {points[2].X}:{points[2].Y}, {points[3].X}:{points[3].Y}");
                }
                if (zone.SetAllCoordinates(points))
                {
                    DebugOut("Определены координаты зоны обнаружения: " + zone.Coordinates[0].XY + ", " + zone.Coordinates[1].XY +
                             ", " + zone.Coordinates[2].XY + ", " + zone.Coordinates[3].XY);
                    // The overlay image is written before the horizon check. It therefore exists
                    // even when the method then returns GRABBER_TrapezeSidesNotParallel, and its
                    // own success is ignored.
                    DrawZone(Config.Constants.APPDIR + $"\\{AppName}\\" + ClbImageFile[(int)Calibration.Frame1], true);
                    if (zone.CorrectHorizon())
                    {
                        var config = AppConfig.Load(fileName);
                        if (config != null)
                        {
                            config.Logic = new DetectionParam(_engine.Logic.Param);
                            config.Zone = new DetectionZone(_engine.Zone);
                            config.CPULoad = _engine.CPULoad;
                            // A missing or unwritable configuration is logged but does not change
                            // the NoError result, because the calibrated zone is already live in
                            // memory.
                            if (config.Save())
                            {
                                DebugOut("Файл конфигурации " + fileName + " успешно записан");
                            }
                            else
                            {
                                DebugOut("Ошибка записи файла конфигурации " + fileName);
                            }
                        }
                        DebugOut("Калибровка выполнена успешно");
                        return SGrabber.StatusCode.NoError;
                    }
                    DebugOut("Верхняя и нижняя границы экрана не горизонтальны.\nОткорректируйте положение видеокамеры");
                    return SGrabber.StatusCode.GRABBER_TrapezeSidesNotParallel;
                }
                DebugOut("Обнаружены недопустимые координаты зоны обнаружения.\nПовторите калибровку");
                return SGrabber.StatusCode.GRABBER_WrongZoneCoordinates;
            }
            catch (Exception ex)
            {
                DebugOut("Во время автоматической калибровки произошла ошибка:\n" + ex.Message);
            }
            return SGrabber.StatusCode.CAM_ErrorInitialization;

        }
        #endregion
        #region Camera

        /// <summary>
        /// Creates the camera on first use and loads its quality ranges from the grabber, then
        /// returns the brightness CameraParam as JSON. It returns null when there is no grabber or
        /// an exception occurs.
        /// </summary>
        public string GetBrightness()
        {
            DebugTitle("GetBrightness");
            if (_engine != null)
            {
                try
                {
                    if (_engine.Camera == null)
                    {
                        _engine.CreateCamera();
                        _engine.Camera.LoadVideoQualityParams(_engine.Grabber);
                        DebugOut("Создан экземпляр видеокамеры " + _engine.CameraName);
                    }
                    string result = JsonConvert.SerializeObject(_engine.Camera.VideoQuality[TVideoQuality.vq_Brightness]);
                    DebugOut("Получены параметры яркости камеры " + _engine.CameraName + ": " + result);
                    return result;
                }
                catch (Exception ex)
                {
                    DebugOut("Ошибка получения параметров яркости: " + ex.Message);
                }
            }
            else
            {
                DebugOut("Grabber не существует");
            }
            return null;
        }

        /// <summary>
        /// Reads the driver default, writes it to the device, and stores it in Camera.VideoQuality
        /// with the first flag set. Later calls that reapply the camera's stored settings then keep
        /// this value. The return of 0 on a missing grabber or an exception looks the same as a
        /// default of 0.
        /// </summary>
        public int ResetBrightness()
        {
            DebugTitle("ResetBrightness");
            if (_engine != null)
            {
                try
                {
                    if (_engine.Camera == null)
                    {
                        _engine.CreateCamera();
                        _engine.Camera.LoadVideoQualityParams(_engine.Grabber);
                        DebugOut("Создан экземпляр видеокамеры " + _engine.CameraName);
                    }
                    int brightness = _engine.Grabber.VideoQualityDefault(TVideoQuality.vq_Brightness);
                    _engine.Grabber.SetVideoQuality(TVideoQuality.vq_Brightness, true, true, brightness);
                    _engine.Camera.VideoQuality[TVideoQuality.vq_Brightness] = new CameraParam(true, brightness, true);
                    DebugOut($"Значение яркости по умолчанию: {brightness}");
                    return brightness;
                }
                catch (Exception ex)
                {
                    DebugOut("Ошибка получения значения яркости по умолчанию: " + ex.Message);
                }
            }
            else
            {
                DebugOut("Grabber не существует");
            }
            return 0;
        }

        /// <summary>
        /// Contrast counterpart of GetBrightness: lazy camera creation, then the contrast
        /// CameraParam as JSON, or null.
        /// </summary>
        public string GetContrast()
        {
            DebugTitle("GetContrast");
            if (_engine != null)
            {
                try
                {
                    if (_engine.Camera == null)
                    {
                        _engine.CreateCamera();
                        _engine.Camera.LoadVideoQualityParams(_engine.Grabber);
                        DebugOut("Создан экземпляр видеокамеры " + _engine.CameraName);
                    }
                    string result = JsonConvert.SerializeObject(_engine.Camera.VideoQuality[TVideoQuality.vq_Contrast]);
                    DebugOut("Получены параметры контрастности камеры " + _engine.CameraName + ": " + result);
                    return result;
                }
                catch (Exception ex)
                {
                    DebugOut("Ошибка получения параметров контрастности: " + ex.Message);
                }
            }
            else
            {
                DebugOut("Grabber не существует");
            }
            return null;
        }

        /// <summary>
        /// Contrast counterpart of ResetBrightness: writes the driver default to the device and the
        /// camera model, returning 0 on a missing grabber or an error.
        /// </summary>
        public int ResetContrast()
        {
            DebugTitle("ResetContrast");
            if (_engine != null)
            {
                try
                {
                    if (_engine.Camera == null)
                    {
                        _engine.CreateCamera();
                        _engine.Camera.LoadVideoQualityParams(_engine.Grabber);
                        DebugOut("Создан экземпляр видеокамеры " + _engine.CameraName);
                    }
                    int contrast = _engine.Grabber.VideoQualityDefault(TVideoQuality.vq_Contrast);
                    _engine.Grabber.SetVideoQuality(TVideoQuality.vq_Contrast, true, true, contrast);
                    _engine.Camera.VideoQuality[TVideoQuality.vq_Contrast] = new CameraParam(true, contrast, true);
                    DebugOut($"Значение контрастности по умолчанию: {contrast}");
                    return contrast;
                }
                catch (Exception ex)
                {
                    DebugOut("Ошибка получения значения контрастности по умолчанию: " + ex.Message);
                }
            }
            else
            {
                DebugOut("Grabber не существует");
            }
            return 0;
        }

        /// <summary>
        /// Returns -1 when no grabber exists. Otherwise it returns the grabber's current resolution
        /// index.
        /// </summary>
        public int GetResolutionIndex()
        {
            DebugTitle("GetResolutionIndex");
            if (_engine != null)
            {
                DebugOut($"Разрешение видеокамеры: {_engine.CameraResolutionToString}, индекс {_engine.CameraResolutionIndex}");
                return _engine.CameraResolutionIndex;
            }
            DebugOut("Grabber не существует");
            return -1;
        }

        /// <summary>
        /// Returns SPoint.Empty when no grabber exists. Otherwise it returns the current camera
        /// width and height as an SPoint.
        /// </summary>
        public SPoint GetResolution()
        {
            DebugTitle("GetResolution");
            if (_engine != null)
            {
                DebugOut($"Разрешение видеокамеры: {_engine.CameraResolutionToString}, индекс {_engine.CameraResolutionIndex}");
                return new SPoint(_engine.CameraResolution.Width, _engine.CameraResolution.Height);
            }
            DebugOut("Grabber не существует");
            return SPoint.Empty;
        }

        /// <summary>
        /// Range checking is left to the CameraResolutionIndex setter. An exception from it becomes
        /// CAM_ErrorSetParam.
        /// </summary>
        public SGrabber.StatusCode SetResolution(int resolutionIndex)
        {
            DebugTitle("SetResolution");
            if (_engine != null)
            {
                try
                {
                    _engine.CameraResolutionIndex = resolutionIndex;
                    DebugOut("Установлено разрешение видеокамеры " + _engine.CameraName + ": " + _engine.CameraResolutionToString);
                    return SGrabber.StatusCode.NoError;
                }
                catch (Exception ex)
                {
                    DebugOut("Ошибка установки разрешения видеокамеры: " + ex.Message);
                    return SGrabber.StatusCode.CAM_ErrorSetParam;
                }
            }
            DebugOut("Grabber не существует");
            return SGrabber.StatusCode.GRABBER_NotExist;
        }

        /// <summary>
        /// Camera creation happens outside the try, so only errors while building or applying the
        /// values map to CAM_ErrorSetParam. The device is updated through Camera.SetVideoQuality,
        /// but NoError is returned whether or not that call reports success; only the log line
        /// differs.
        /// </summary>
        public SGrabber.StatusCode SetVideoQuality(int brightness, bool autoBrightness, int contrast, bool autoContrast)
        {
            DebugTitle("SetVideoQuality");
            if (_engine != null)
            {
                if (_engine.Camera == null)
                {
                    _engine.CreateCamera();
                    _engine.Camera.LoadVideoQualityParams(_engine.Grabber);
                    DebugOut("Создан экземпляр видеокамеры " + _engine.CameraName);
                }
                try
                {
                    // The right-hand indexer reads run before the assignment, so the new parameter
                    // keeps the Min/Max limits of the entry it replaces while taking the caller's
                    // value and auto flag.
                    _engine.Camera[TVideoQuality.vq_Brightness] = new CameraParam(autoBrightness, brightness, true)
                    {
                        MinValue = _engine.Camera[TVideoQuality.vq_Brightness].MinValue,
                        MaxValue = _engine.Camera[TVideoQuality.vq_Brightness].MaxValue
                    };
                    _engine.Camera[TVideoQuality.vq_Contrast] = new CameraParam(autoContrast, contrast, true)
                    {
                        MinValue = _engine.Camera[TVideoQuality.vq_Contrast].MinValue,
                        MaxValue = _engine.Camera[TVideoQuality.vq_Contrast].MaxValue
                    };
                    if (_engine.Camera.SetVideoQuality(_engine.Grabber, true))
                        DebugOut($"Установлены параметры видеокамеры {_engine.CameraName}: яркость {brightness} - авто: {autoBrightness}, контрастность {contrast} - авто: {autoContrast}");
                    return SGrabber.StatusCode.NoError;
                }
                catch (Exception ex)
                {
                    DebugOut("Ошибка установки характеристик изображения: " + ex.Message);
                    return SGrabber.StatusCode.CAM_ErrorSetParam;
                }
            }
            DebugOut("Grabber не существует");
            return SGrabber.StatusCode.GRABBER_NotExist;
        }

        #endregion
        #region Configuration

        /// <summary>
        /// VideoDevices is a CRLF-delimited string. It is split into names and rejoined with
        /// commas, or null is returned if the split yields null. SetCamera matches against the same
        /// list.
        /// </summary>
        public string GetCameraList()
        {
            DebugTitle("GetCameraList");
            if (_engine == null)
            {
                DebugOut("Grabber не существует");
                return null;
            }
            var list = _engine.Grabber.VideoDevices.CRLFDelimitedStringsToArray();
            string result = list != null ? string.Join(",", list) : null;
            DebugOut("Получен список камер: " + result);
            return result;
        }

        /// <summary>
        /// Clears _tempResult, then obtains the resolution list of the named camera. For the
        /// current device the handler is called directly. Otherwise SetCamera switches devices, and
        /// a background task polls every 100 ms until OnVideoDeviceSelected has stored a value. The
        /// caller blocks on task.Wait, so the method returns only after the handler has run. It
        /// returns null if the camera cannot be selected.
        /// </summary>
        public string GetResolutionList(string camera)
        {
            DebugTitle("GetResolutionList");
            _tempResult = null;
            DebugOut("Видеокамера engine: " + _engine?.CameraName);
            if (_engine?.CameraName == camera)
            {
                DebugOut("Текущая видеокамера - " + camera);
                // The current device is not selected again here, so the handler is invoked
                // directly and fills _tempResult synchronously.
                OnVideoDeviceSelected(null, null);
                return _tempResult;
            }
            if (SetCamera(camera))
            {
                // The task only watches the field. The handler itself runs on whichever thread
                // raises OnVideoDeviceSelected.
                var task = Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(100);
                        if (_tempResult != null)
                            return;
                    }
                });
                task.Wait();
                task.Dispose();
                return _tempResult;
            }
            return null;
        }

        /// <summary>
        /// Reads the sizes of the currently selected device. It stores an empty string rather than
        /// null when no list is returned, so the polling loop in GetResolutionList still sees a
        /// result and ends.
        /// </summary>
        private void OnVideoDeviceSelected(object sender, EventArgs e)
        {
            var list = _engine.Grabber.VideoSizes.CRLFDelimitedStringsToArray();
            _tempResult = list != null ? string.Join(",", list) : "";
            DebugOut("Получен список разрешений видеокамеры " + _engine.CameraName + ": " + _tempResult);
        }

        /// <summary>
        /// For an empty name, a new camera is created, its own name adopted, and its configuration
        /// saved so that a file exists. After SetCamera succeeds, the file at
        /// APPDIR\AppName\&lt;GetConfigName(camera)&gt;.cfg is deserialized and replaces
        /// _engine.Camera. If the file is missing, SaveCameraConfiguration creates it from the
        /// current camera. GRABBER_NotExist is returned whenever SetCamera fails, even with a
        /// grabber present.
        /// </summary>
        public SGrabber.StatusCode LoadCameraConfiguration(string camera)
        {
            DebugTitle("LoadCameraConfiguration");
            var result = CheckEngine();
            if (result != SGrabber.StatusCode.NoError)
                return result;
            if (string.IsNullOrEmpty(camera))
            {
                _engine.CreateCamera();
                DebugOut("Создан новый экземпляр видеокамеры " + _engine.Camera.Name);
                camera = _engine.Camera.Name;
                SaveCameraConfiguration(camera);
            }
            if (SetCamera(camera))
            {
                try
                {
                    string json = null;
                    string fileName = Config.Constants.APPDIR + $"\\{AppName}\\" + SCamera.GetConfigName(camera) + ".cfg";
                    DebugOut("Имя файла конфигурации: " + fileName);
                    if (File.Exists(fileName))
                    {
                        json = File.ReadAllText(fileName);
                        DebugOut("Файл конфигурации успешно считан");
                        // The deserialized object replaces the camera instance outright. It is not
                        // re-initialized from the grabber here; later SetVideoQuality calls apply
                        // its stored values.
                        _engine.Camera = JsonConvert.DeserializeObject<SCamera>(json);
                        DebugOut($"Передана видеокамера {camera}. Проинициализирована видеокамера {_engine.Camera.Name} с индексом разрешения {_engine.Camera.ResolutionIndex}");
                        return SGrabber.StatusCode.NoError;
                    }
                    DebugOut("Файл конфигурации видеокамеры " + camera + " не найден");
                    return SaveCameraConfiguration(camera);
                }
                catch (Exception ex)
                {
                    DebugOut("Ошибка чтения файла конфигурации видеокамеры: " + ex.Message);
                    return SGrabber.StatusCode.CAM_ErrorLoadConfiguration;
                }
            }
            return SGrabber.StatusCode.GRABBER_NotExist;
        }

        /// <summary>
        /// SetCamera runs first, stopping any preview and switching the device. The camera is
        /// created if absent and initialized from the grabber, then written as JSON. The file name
        /// comes from the instance GetConfigName, while LoadCameraConfiguration uses the static
        /// SCamera.GetConfigName(name). Both must produce the same name for a saved file to be
        /// found again.
        /// </summary>
        public SGrabber.StatusCode SaveCameraConfiguration(string cameraName)
        {
            DebugTitle("SaveCameraConfiguration");
            DebugOut("Передано имя камеры " + cameraName);
            if (SetCamera(cameraName))
            {
                if (_engine.Camera == null)
                {
                    _engine.CreateCamera();
                    DebugOut("Создан экземпляр видеокамеры");
                }
                try
                {
                    // Запись конфигурации камеры в файл
                    var camera = _engine.Camera;
                    camera.Init(_engine.Grabber);
                    string json = JsonConvert.SerializeObject(camera);
                    string fileName = Config.Constants.APPDIR + $"\\{AppName}\\" + camera.GetConfigName() + ".cfg";
                    File.WriteAllText(fileName, json);
                    DebugOut("Файл конфигурации видеокамеры " + fileName + " успешно записан");
                    return SGrabber.StatusCode.NoError;
                }
                catch (Exception ex)
                {
                    DebugOut("Ошибка записи файла конфигурации видеокамеры: " + ex.Message);
                    return SGrabber.StatusCode.CAM_ErrorWriteConfiguration;
                }
            }
            return SGrabber.StatusCode.GRABBER_NotExist;
        }

        /// <summary>
        /// Returns the loaded AppConfig serialized as JSON. On failure it returns an empty string,
        /// not null.
        /// </summary>
        public string LoadConfiguration(string fileName = null)
        {
            DebugTitle("LoadConfiguration");
            DebugOut("Файл для чтения: " + fileName);
            string data = "";
            var config = AppConfig.Load(fileName);
            if (config != null)
            {
                try
                {
                    data = JsonConvert.SerializeObject(config);
                    DebugOut("Считаны параметры конфигурации: " + data);
                    return data;
                }
                catch (Exception ex)
                {
                    DebugOut("Ошибка сериализации параметров конфигурации: " + ex.Message);
                }
            }
            DebugOut("Не удалось считать файл конфигурации " + fileName);
            return data;
        }

        /// <summary>
        /// Deserializes the caller's JSON into an AppConfig and saves it to fileName. Empty input
        /// returns SYSTEM_InvalidData. The JSON text null deserializes to a null object, whose Save
        /// call throws and ends in GRABBER_ErrorWriteConfiguration like any other parse or write
        /// error.
        /// </summary>
        public SGrabber.StatusCode SaveConfiguration(string configData, string fileName = null)
        {
            DebugTitle("SaveConfiguration");
            if (string.IsNullOrEmpty(configData))
            {
                DebugOut("Переданы пустые данные конфигурации");
                return SGrabber.StatusCode.SYSTEM_InvalidData;
            }
            try
            {
                DebugOut("Переданные параметры конфигурации: " + configData);
                DebugOut("Файл для записи: " + fileName);
                var config = JsonConvert.DeserializeObject<AppConfig>(configData);
                if (config.Save(fileName))
                {
                    DebugOut("Параметры конфигурации успешно записаны в файл: " + config.FileName);
                    return SGrabber.StatusCode.NoError;
                }
                DebugOut("Ошибка записи данных конфигурации в файл: " + config.FileName);
            }
            catch (Exception ex)
            {
                DebugOut("Ошибка десериализации параметров в файл конфигурации: " + ex.Message);
            }
            return SGrabber.StatusCode.GRABBER_ErrorWriteConfiguration;
        }
        #endregion

        #region Shooting session

        /// <summary>
        /// Game-mode session start. The SGrabber mode is set before the grabber is started.
        /// </summary>
        public SGrabber.StatusCode ShootingStart(string fileName)
        {
            return StartSession(fileName, SGrabber.SMode.Game);
        }

        /// <summary>
        /// In Game mode StopSession only stops the grabber and returns to Preview mode; nothing is
        /// written to fileName.
        /// </summary>
        public SGrabber.StatusCode ShootingStop(string fileName)
        {
            return StopSession(fileName, SGrabber.SMode.Game);
        }
        #endregion

        /// <summary>
        /// Looks up processes by name and, when any exist, launches taskkill once with /T /F /IM
        /// and the first process's image name. That forcibly ends every process with that image
        /// name together with its child processes. The launch is not awaited, so NoError means
        /// taskkill was started, not that the processes have exited. Returns
        /// SYSTEM_ErrorKillProcess when none are found or an exception occurs.
        /// </summary>
        public SGrabber.StatusCode KillService(string serviceName)
        {
            try
            {
                var processes = Process.GetProcessesByName(serviceName);
                if (processes?.Length > 0)
                {
                    var startInfo = new ProcessStartInfo()
                    {
                        FileName = "taskkill",
                        Arguments = "/T /F /IM " + processes[0].ProcessName + ".exe",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };
                    Process.Start(startInfo)?.Dispose();
                    // The Process objects from GetProcessesByName are disposed only to release
                    // their handles. Termination is done by taskkill.
                    foreach (var process in processes)
                        process.Dispose();
                    DebugOut("Процесс " + serviceName + " остановлен");
                    return SGrabber.StatusCode.NoError;
                }
            }
            catch (Exception ex)
            {
                DebugOut("Ошибка остановки процесса: " + ex.Message);
            }
            return SGrabber.StatusCode.SYSTEM_ErrorKillProcess;
        }

        /// <summary>
        /// Both arguments are Base64 text of UTF-8 bytes. For example, text "aGk=" decodes to bytes
        /// 0x68 0x69, which is "hi". The decoded text overwrites the decoded path. Empty text
        /// returns SYSTEM_InvalidData. A bad Base64 value or a write error returns
        /// SYSTEM_ErrorWriteFile, and the log may then show the still-encoded name.
        /// </summary>
        public SGrabber.StatusCode SaveTextFile(string fileName, string text)
        {
            DebugTitle("SaveTextFile");
            if (string.IsNullOrEmpty(text))
            {
                DebugOut("Переданы пустые данные");
                return SGrabber.StatusCode.SYSTEM_InvalidData;
            }
            try
            {
                var bytes = Convert.FromBase64String(text);
                text = System.Text.Encoding.UTF8.GetString(bytes);
                bytes = Convert.FromBase64String(fileName);
                fileName = System.Text.Encoding.UTF8.GetString(bytes);
                DebugOut("Файл: " + fileName);
                DebugOut("Переданые данные: " + text);
                File.WriteAllText(fileName, text);
                DebugOut("Параметры конфигурации успешно записаны в файл " + fileName);
                return SGrabber.StatusCode.NoError;
            }
            catch (Exception)
            {
                DebugOut("Ошибка записи данных в файл: " + fileName);
            }
            return SGrabber.StatusCode.SYSTEM_ErrorWriteFile;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Appends one line stamped HH:mm:ss.fff. Exceptions from File.AppendAllText are not caught
        /// here, so they surface in the calling method.
        /// </summary>
        private void DebugOut(string text)
        {
            if (!string.IsNullOrEmpty(DebugFileName) && !string.IsNullOrEmpty(text))
                File.AppendAllText(DebugFileName, DateTime.Now.ToString("HH:mm:ss.fff") + ": " + text + "\n");
        }

        /// <summary>
        /// Writes a blank line and a header around the title, marking where each public call starts
        /// in the log.
        /// </summary>
        private void DebugTitle(string title)
        {
            if (!string.IsNullOrEmpty(DebugFileName) && !string.IsNullOrEmpty(title))
                File.AppendAllText(DebugFileName, $"\n*** Метод {title} ***\n");
        }

        /// <summary>
        /// Two-level precondition shared by most public methods. A missing grabber gives
        /// GRABBER_NotExist, and an existing but invalid one gives CAM_ErrorInitialization; callers
        /// usually return this code unchanged.
        /// </summary>
        private SGrabber.StatusCode CheckEngine()
        {
            if (_engine == null)
            {
                DebugOut("Граббер не существует");
                return SGrabber.StatusCode.GRABBER_NotExist;
            }
            if (!_engine.IsValid)
            {
                DebugOut("Граббер не проинициализирован");
                return SGrabber.StatusCode.CAM_ErrorInitialization;
            }
            return SGrabber.StatusCode.NoError;
        }

        /// <summary>
        /// Loads the image from fileName and calls zone.InitCoordinates before drawing. It outlines
        /// the quadrilateral TopLeft to TopRight to BottomRight to BottomLeft and back, and fills
        /// it with translucent yellow when active. The result is saved to the DetectionZone file in
        /// the source image's own format. Any exception gives false; the image is disposed in
        /// finally on every path.
        /// </summary>
        private bool DrawZone(string fileName, bool active)
        {
            Image image = null;
            try
            {
                // The bytes are copied into memory first, so the source file is not kept open
                // while the image is in use.
                image = Image.FromStream(new MemoryStream(File.ReadAllBytes(fileName)));
                using (var gr = Graphics.FromImage(image))
                {
                    var zone = _engine.Zone;
                    zone.InitCoordinates();
                    DebugOut("Координаты зоны для отрисовки: " + zone.Coordinates[0].XY + ", " + zone.Coordinates[1].XY +
                             ", " + zone.Coordinates[2].XY + ", " + zone.Coordinates[3].XY);
                    var pen = active ? new Pen(DefaultBorderColor, DefaultBorderSizeNormal) : new Pen(DefaultBorderColorInactive, DefaultBorderSizeSmall);
                    gr.DrawLine(pen, zone[Coordinate.TopLeft], zone[Coordinate.TopRight]);
                    gr.DrawLine(pen, zone[Coordinate.TopRight], zone[Coordinate.BottomRight]);
                    gr.DrawLine(pen, zone[Coordinate.BottomRight], zone[Coordinate.BottomLeft]);
                    gr.DrawLine(pen, zone[Coordinate.BottomLeft], zone[Coordinate.TopLeft]);
                    if (active)
                    {
                        using (var brush = new SolidBrush(Color.FromArgb(64, DefaultMaskColor)))
                            gr.FillPolygon(brush, zone.Pixels);
                    }
                    pen.Dispose();
                }
                var fileNameExt = Config.Constants.APPDIR + $"\\{AppName}\\" + ClbImageFile[(int)Calibration.DetectionZone];
                // FileMode.Create overwrites any earlier overlay. RawFormat keeps the format the
                // source was decoded from, such as JPEG for captured frames.
                using (var stream = new FileStream(fileNameExt, FileMode.Create))
                    image.Save(stream, image.RawFormat);
                return true;
            }
            catch { }
            finally
            {
                image?.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Loads the AppConfig, then the camera configuration named by its Camera field, which may
        /// replace _engine.Camera. The config is returned only when both succeed; otherwise the
        /// result is null.
        /// </summary>
        private AppConfig LoadAllConfiguration(string fileName)
        {
            DebugOut("Считывание файла конфигурации " + fileName);
            var config = AppConfig.Load(fileName);
            if (config != null)
            {
                if (LoadCameraConfiguration(config.Camera) == SGrabber.StatusCode.NoError)
                    return config;
                DebugOut("Не удалось считать файл конфигурации видеокамеры " + config.Camera);
            }
            else
            {
                DebugOut("Не удалось считать файл конфигурации " + fileName);
            }

            return null;
        }

        /// <summary>
        /// Looks up the exact camera name in the device list; List.IndexOf uses default string
        /// equality, so case must match. Any running preview is stopped before VideoDevice is set
        /// to that index. Returns false for an empty name, a missing grabber, an unavailable device
        /// list or an unknown name.
        /// </summary>
        private bool SetCamera(string camera)
        {
            if (string.IsNullOrEmpty(camera))
            {
                DebugOut("Видеокамера не задана");
                return false;
            }
            if (_engine != null)
            {
                DebugOut("Попытка установки видеокамеры " + camera + "...");
                var list = _engine.Grabber.VideoDevices.CRLFDelimitedStringsToArray()?.ToList();
                if (list == null)
                    DebugOut("Не удалось получить список видеокамер");
                else
                {
                    int index = list?.IndexOf(camera) ?? -1;
                    DebugOut($"Индекс видеокамеры {index}");
                    if (index != -1)
                    {
                        if (_engine.Grabber.CurrentState == TCurrentState.cs_Preview)
                        {
                            // Остановка предыдущего работающего граббера
                            _engine.Stop();
                            DebugOut("Выключен режим превью");
                        }
                        // This device change is what GetResolutionList waits on, via
                        // OnVideoDeviceSelected.
                        _engine.Grabber.VideoDevice = index;
                        DebugOut("Передана видеокамера " + camera + ", установлена " + _engine.CameraName);
                        return true;
                    }
                    DebugOut("Видеокамера " + camera + " не найдена в списке доступных видеокамер");
                }
            }
            else
            {
                DebugOut("Grabber не существует");
            }
            return false;
        }

        /// <summary>
        /// Shared by AdjustmentStart and ShootingStart. Mode is assigned before Start(true), so the
        /// grabber runs in the requested mode. Focus is then disabled where the device allows it,
        /// and the camera's stored brightness and contrast are applied. A failed start gives
        /// CAM_ErrorStart.
        /// </summary>
        public SGrabber.StatusCode StartSession(string fileName, SGrabber.SMode mode)
        {
            DebugTitle(mode == SGrabber.SMode.Game ? "ShootingStart" : "AdjustmentStart");
            var result = CheckEngine();
            if (result != SGrabber.StatusCode.NoError)
                return result;
            DebugOut("Начало " + (mode == SGrabber.SMode.Game ? "стрельбы" : "пристрелки")+"...");
            _engine.Mode = mode;
            if (_engine.Start(true))
            {
                var grabber = _engine.Grabber;
                bool isAutofocusAvailable = grabber.IsCameraControlSettingAvailable(TCameraControl.cc_Focus);
                // выключение автофокуса камеры
                if (isAutofocusAvailable)
                {
                    grabber.SetCameraControl(TCameraControl.cc_Focus, false, true, 0);
                    DebugOut("Выключена автофокусировка видеокамеры");
                }
                else
                {
                    DebugOut("Автофокусировка видеокамеры недоступна для установки");
                }
                if (_engine.Camera.SetVideoQuality(grabber ,true))
                    DebugOut($"Установлены яркость {_engine.Camera.VideoQuality[TVideoQuality.vq_Brightness].Value} и контрастность {_engine.Camera.VideoQuality[TVideoQuality.vq_Contrast].Value}");
                return SGrabber.StatusCode.NoError;
            }
            DebugOut("Не удалось запустить граббер");
            return SGrabber.StatusCode.CAM_ErrorStart;
        }

        /// <summary>
        /// Stops the grabber and switches it back to Preview mode before anything else, so it is
        /// stopped even when the configuration step fails. Only Adjustment mode then copies the
        /// zone's SX/SY into the AppConfig at fileName and saves it. A load failure returns
        /// GRABBER_ErrorLoadConfiguration and a save failure returns SYSTEM_ErrorWriteFile.
        /// </summary>
        public SGrabber.StatusCode StopSession(string fileName, SGrabber.SMode mode)
        {
            DebugTitle(mode == SGrabber.SMode.Game ? "ShootingStop" : "AdjustmentStop");
            if (_engine == null)
                return SGrabber.StatusCode.GRABBER_NotExist;
            _engine.Stop();
            _engine.Mode = SGrabber.SMode.Preview;
            if (mode == SGrabber.SMode.Adjustment)
            {
                var config = AppConfig.Load(fileName);
                if (config == null)
                {
                    DebugOut("Не удалось считать файл конфигурации " + fileName);
                    return SGrabber.StatusCode.GRABBER_ErrorLoadConfiguration;
                }
                config.Zone.SX = _engine.Zone.SX;
                config.Zone.SY = _engine.Zone.SY;
                DebugTitle($"Установлена поправка: {config.Zone.SX} x {config.Zone.SY}");
                if (!config.Save())
                {
                    DebugTitle("Ошибка записи файла конфигурации " + config.FileName);
                    return SGrabber.StatusCode.SYSTEM_ErrorWriteFile;
                }
            }
            return SGrabber.StatusCode.NoError;
        }
        #endregion
    }
}

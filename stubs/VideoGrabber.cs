// Stand-in for the camera library (VidGrabNoForm), which no registry here serves. Only the members
// that the library calls. The cameras are folders: the environment variable VIDEOGRABBER_CAMERAS
// names a folder whose sub-folders are the cameras (device name = folder name, in name order;
// device id = its path). Every image in a camera folder is that camera's view at the image's own
// size; the chosen size's image is read again whenever its bytes change, so whoever rewrites the
// file changes what the camera sees.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

namespace VidGrabNoForm
{
    public enum TAspectRatio { ar_Box }
    public enum TFrameGrabberRGBFormat { fgf_Default }
    public enum TCameraControl { cc_Focus }
    public enum TVideoControl { vc_FlipHorizontal, vc_FlipVertical, vc_ExternalTriggerEnable, vc_Trigger }
    public enum TVideoQuality { vq_Brightness, vq_Contrast }
    public enum TCurrentState { cs_Down, cs_Preview }
    public enum TGraphState { gs_Stopped, gs_Running }
    public enum TFrameCaptureDest { fc_JpegFile }
    public enum TVideoSource { vs_VideoCaptureDevice }
    public enum TFrameGrabber { fg_BothStreams }
    public enum TLogoLayout { lg_Center }

    /// <summary>The grid cell that moved most in a frame.</summary>
    public class TOnMotionDetectedEventArgs : EventArgs
    {
        public int maxMotionCellX;
        public int maxMotionCellY;
        public long frameNumber;

        public TOnMotionDetectedEventArgs(int cellX, int cellY, long frame)
        {
            maxMotionCellX = cellX;
            maxMotionCellY = cellY;
            frameNumber = frame;
        }
    }

    public class VideoGrabber : IDisposable
    {
        public const string CamerasVariable = "VIDEOGRABBER_CAMERAS";
        // Every control of every device has this range and default.
        public const int SettingMin = 0, SettingMax = 255, SettingDefault = 128;

        class Setting
        {
            public bool Auto;
            public int Value = SettingDefault;
        }

        /// <summary>What one device holds: its images (file and size) and its settings.</summary>
        class Device
        {
            public string Path;
            public List<KeyValuePair<string, Size>> Images = new List<KeyValuePair<string, Size>>();
            public Dictionary<TCameraControl, Setting> CameraControls = new Dictionary<TCameraControl, Setting>();
            public Dictionary<TVideoQuality, Setting> Quality = new Dictionary<TVideoQuality, Setting>();
            public Dictionary<TVideoControl, bool> VideoControls = new Dictionary<TVideoControl, bool>();
        }

        readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();
        readonly object _frameLock = new object();
        Device _device;
        int _deviceIndex = -1, _sizeIndex = -1;
        int _gridX, _gridY;
        TCurrentState _state = TCurrentState.cs_Down;
        Thread _thread;
        volatile bool _running;
        long _frameNumber;
        byte[] _fileBytes, _pixels;
        Bitmap _frame, _logo;
        int _stride;

        public event EventHandler OnVideoDeviceSelected;
        public event EventHandler OnPreviewStarted;
        // Never raised: there is no window to lose.
#pragma warning disable CS0067
        public event EventHandler OnInactive;
#pragma warning restore CS0067
        public event EventHandler<TOnMotionDetectedEventArgs> OnMotionDetected;

        public string LicenseString { get; set; }
        public bool AutoRefreshPreview { get; set; }
        public string StoragePath { get; set; }
        public TVideoSource VideoSource { get; set; }
        public TFrameGrabber FrameGrabber { get; set; }
        public bool TranslateMouseCoordinates { get; set; }
        public TAspectRatio Display_AspectRatio { get; set; }
        public TFrameGrabberRGBFormat FrameGrabberRGBFormat { get; set; }
        /// <summary>Frames a second; 0 means 25.</summary>
        public double FrameRate { get; set; }
        public TLogoLayout LogoLayout { get; set; }
        public bool LogoDisplayed { get; set; }
        public bool MotionDetector_Enabled { get; set; }
        public bool MotionDetector_Triggered { get; set; }
        public bool MotionDetector_CompareRed { get; set; } = true;
        public bool MotionDetector_CompareGreen { get; set; } = true;
        public bool MotionDetector_CompareBlue { get; set; } = true;
        public bool MotionDetector_GreyScale { get; set; }
        /// <summary>Only every n-th pixel of a cell, across and down, is compared.</summary>
        public int MotionDetector_ReduceCPULoad { get; set; } = 1;
        /// <summary>Rows of digits, one per cell, separated by spaces; '0' ignores the cell.</summary>
        public string MotionDetector_Grid { get; set; }

        #region Devices

        static string[] DevicePaths()
        {
            string root = Environment.GetEnvironmentVariable(CamerasVariable);
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return new string[0];
            return Directory.GetDirectories(root).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        public string VideoDevices => string.Join("\r\n", DevicePaths().Select(Path.GetFileName));

        public int VideoDevicesCount => DevicePaths().Length;

        /// <summary>Selecting a device chooses its first size and raises OnVideoDeviceSelected.</summary>
        public int VideoDevice
        {
            get => _deviceIndex;
            set
            {
                string[] paths = DevicePaths();
                if (value < 0 || value >= paths.Length)
                    return;
                if (!_devices.TryGetValue(paths[value], out _device))
                    _devices[paths[value]] = _device = new Device { Path = paths[value] };
                _device.Images = ReadImageSizes(_device.Path);
                _deviceIndex = value;
                _sizeIndex = _device.Images.Count > 0 ? 0 : -1;
                _fileBytes = null;
                OnVideoDeviceSelected?.Invoke(this, EventArgs.Empty);
            }
        }

        public string VideoDeviceName => _device != null ? Path.GetFileName(_device.Path) : "";

        public string VideoDevicesId => _device?.Path ?? "";

        static List<KeyValuePair<string, Size>> ReadImageSizes(string folder)
        {
            var images = new List<KeyValuePair<string, Size>>();
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    using (var image = Image.FromStream(new MemoryStream(File.ReadAllBytes(file))))
                        images.Add(new KeyValuePair<string, Size>(file, image.Size));
                }
                catch (Exception)
                {
                    // Not an image.
                }
            }
            return images;
        }

        /// <summary>The sizes ("WxH") of the device's images, in file-name order.</summary>
        public string VideoSizes => _device != null ? string.Join("\r\n", _device.Images.Select(i => SizeName(i.Value))) : "";

        public int VideoSizesCount => _device?.Images.Count ?? 0;

        public int VideoSize
        {
            get => _sizeIndex;
            set
            {
                if (value >= 0 && value < VideoSizesCount)
                {
                    lock (_frameLock)
                    {
                        _sizeIndex = value;
                        _fileBytes = null;
                    }
                }
            }
        }

        public int GetVideoWidthFromIndex(int index) => index >= 0 && index < VideoSizesCount ? _device.Images[index].Value.Width : 0;

        public int GetVideoHeightFromIndex(int index) => index >= 0 && index < VideoSizesCount ? _device.Images[index].Value.Height : 0;

        public int VideoSizeIndex(string size) => _device?.Images.FindIndex(i => SizeName(i.Value) == size) ?? -1;

        static string SizeName(Size size) => size.Width + "x" + size.Height;

        #endregion

        #region Preview and capture

        public TCurrentState CurrentState => _state;

        public TGraphState GraphState() => _state == TCurrentState.cs_Preview ? TGraphState.gs_Running : TGraphState.gs_Stopped;

        /// <summary>
        /// Loads the frame, raises OnPreviewStarted, then ticks on a background thread at FrameRate,
        /// numbering the frames from 1.
        /// </summary>
        public bool StartPreview()
        {
            if (_state == TCurrentState.cs_Preview)
                return true;
            lock (_frameLock)
            {
                if (!ReadFrame())
                    return false;
                _frameNumber = 0;
            }
            _state = TCurrentState.cs_Preview;
            OnPreviewStarted?.Invoke(this, EventArgs.Empty);
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "VideoGrabber preview" };
            _thread.Start();
            return true;
        }

        public void StopPreview()
        {
            _running = false;
            Thread thread = _thread;
            _thread = null;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
            _state = TCurrentState.cs_Down;
        }

        /// <summary>Writes the camera's current view as a JPEG file.</summary>
        public bool CaptureFrameSyncTo(TFrameCaptureDest dest, string fileName)
        {
            if (_state != TCurrentState.cs_Preview)
                return false;
            lock (_frameLock)
            {
                if (!ReadFrame())
                    return false;
                try
                {
                    using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                        _frame.Save(stream, ImageFormat.Jpeg);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>Keeps a copy of the logo; the caller frees the handle.</summary>
        public void SetLogoFromHBitmap(IntPtr hBitmap)
        {
            using (var image = Image.FromHbitmap(hBitmap))
            {
                _logo?.Dispose();
                _logo = new Bitmap(image);
            }
        }

        /// <summary>
        /// Reads the chosen size's image again when its bytes changed; a file that does not decode
        /// (partly written) keeps the last good frame. False when there is no frame at all.
        /// </summary>
        bool ReadFrame()
        {
            if (_sizeIndex < 0 || _sizeIndex >= VideoSizesCount)
                return false;
            try
            {
                byte[] bytes = File.ReadAllBytes(_device.Images[_sizeIndex].Key);
                if (_fileBytes == null || !bytes.SequenceEqual(_fileBytes))
                {
                    Bitmap frame;
                    using (var image = new Bitmap(new MemoryStream(bytes)))
                        frame = image.Clone(new Rectangle(0, 0, image.Width, image.Height), PixelFormat.Format24bppRgb);
                    var data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    var pixels = new byte[data.Stride * frame.Height];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    _stride = data.Stride;
                    frame.UnlockBits(data);
                    _frame?.Dispose();
                    _frame = frame;
                    _pixels = pixels;
                    _fileBytes = bytes;
                }
            }
            catch (Exception)
            {
                // Missing or partly written: the last good frame stays.
            }
            return _frame != null;
        }

        void Run()
        {
            while (_running)
            {
                Thread.Sleep((int)(1000 / (FrameRate > 0 ? FrameRate : 25)));
                if (!_running)
                    break;
                byte[] previous, current;
                int width, height, stride;
                long frame;
                lock (_frameLock)
                {
                    previous = _pixels;
                    ReadFrame();
                    current = _pixels;
                    width = _frame.Width;
                    height = _frame.Height;
                    stride = _stride;
                    frame = ++_frameNumber;
                }
                if (MotionDetector_Enabled && previous != current && previous.Length == current.Length)
                    DetectMotion(previous, current, width, height, stride, frame);
            }
        }

        #endregion

        #region Motion detector

        /// <summary>The grid's cells across and down.</summary>
        public void MotionDetector_SetGridSize(int cellsAcross, int cellsDown)
        {
            _gridX = cellsAcross;
            _gridY = cellsDown;
        }

        public bool MotionDetector_IsGridValid
        {
            get
            {
                string[] rows = MotionDetector_Grid?.Split(' ');
                return _gridX > 0 && _gridY > 0 && rows?.Length == _gridY && rows.All(r => r.Length == _gridX && r.All(char.IsDigit));
            }
        }

        /// <summary>The top-left pixel of a grid cell.</summary>
        public bool MotionDetector_GetCellLocation(int cellX, int cellY, ref int x, ref int y)
        {
            int width = GetVideoWidthFromIndex(_sizeIndex), height = GetVideoHeightFromIndex(_sizeIndex);
            if (_gridX <= 0 || _gridY <= 0 || width == 0 || cellX < 0 || cellX >= _gridX || cellY < 0 || cellY >= _gridY)
                return false;
            x = cellX * width / _gridX;
            y = cellY * height / _gridY;
            return true;
        }

        /// <summary>
        /// Compares the frame with the previous one cell by cell and reports the cell that moved
        /// most. A cell moves when its mean absolute difference passes a threshold that falls as
        /// its digit rises: 45 for '1' down to 5 for '9'.
        /// </summary>
        void DetectMotion(byte[] previous, byte[] current, int width, int height, int stride, long frame)
        {
            if (!MotionDetector_IsGridValid)
                return;
            string[] rows = MotionDetector_Grid.Split(' ');
            int step = Math.Max(1, MotionDetector_ReduceCPULoad);
            double best = 0;
            int bestX = -1, bestY = -1;
            for (int cy = 0; cy < _gridY; cy++)
            {
                for (int cx = 0; cx < _gridX; cx++)
                {
                    int digit = rows[cy][cx] - '0';
                    if (digit == 0)
                        continue;
                    long sum = 0, count = 0;
                    for (int y = cy * height / _gridY; y < (cy + 1) * height / _gridY; y += step)
                    {
                        for (int x = cx * width / _gridX; x < (cx + 1) * width / _gridX; x += step)
                        {
                            int i = y * stride + x * 3;
                            if (MotionDetector_GreyScale)
                            {
                                sum += Math.Abs(Grey(current, i) - Grey(previous, i));
                                count++;
                                continue;
                            }
                            // Bytes are blue, green, red.
                            if (MotionDetector_CompareBlue) { sum += Math.Abs(current[i] - previous[i]); count++; }
                            if (MotionDetector_CompareGreen) { sum += Math.Abs(current[i + 1] - previous[i + 1]); count++; }
                            if (MotionDetector_CompareRed) { sum += Math.Abs(current[i + 2] - previous[i + 2]); count++; }
                        }
                    }
                    double difference = count > 0 ? sum / (double)count : 0;
                    if (difference > (10 - digit) * 5 && difference > best)
                    {
                        best = difference;
                        bestX = cx;
                        bestY = cy;
                    }
                }
            }
            if (bestX >= 0)
                OnMotionDetected?.Invoke(this, new TOnMotionDetectedEventArgs(bestX, bestY, frame));
        }

        static int Grey(byte[] pixels, int i) => (pixels[i] * 114 + pixels[i + 1] * 587 + pixels[i + 2] * 299) / 1000;

        #endregion

        #region Camera settings

        Setting CameraControl(TCameraControl control) => Get(_device.CameraControls, control);

        Setting Quality(TVideoQuality quality) => Get(_device.Quality, quality);

        static Setting Get<T>(Dictionary<T, Setting> settings, T key)
        {
            if (!settings.TryGetValue(key, out Setting setting))
                settings[key] = setting = new Setting();
            return setting;
        }

        /// <summary>SetDefault puts the default; other values are kept within the range.</summary>
        static bool Set(Setting setting, bool auto, bool setDefault, int value)
        {
            setting.Auto = auto;
            setting.Value = setDefault ? SettingDefault : Math.Max(SettingMin, Math.Min(SettingMax, value));
            return true;
        }

        public bool IsCameraControlSettingAvailable(TCameraControl control) => _device != null;
        public bool CameraControlAuto(TCameraControl control) => CameraControl(control).Auto;
        public int CameraControlValue(TCameraControl control) => CameraControl(control).Value;
        public int CameraControlMin(TCameraControl control) => SettingMin;
        public int CameraControlMax(TCameraControl control) => SettingMax;

        public bool SetCameraControl(TCameraControl control, bool auto, bool setDefault, int value) => _device != null && Set(CameraControl(control), auto, setDefault, value);

        public bool IsVideoQualitySettingAvailable(TVideoQuality quality) => _device != null;
        public bool VideoQualityAuto(TVideoQuality quality) => Quality(quality).Auto;
        public int VideoQualityValue(TVideoQuality quality) => Quality(quality).Value;
        public int VideoQualityMin(TVideoQuality quality) => SettingMin;
        public int VideoQualityMax(TVideoQuality quality) => SettingMax;
        public int VideoQualityDefault(TVideoQuality quality) => SettingDefault;

        public bool SetVideoQuality(TVideoQuality quality, bool auto, bool setDefault, int value) => _device != null && Set(Quality(quality), auto, setDefault, value);

        public bool IsVideoControlModeAvailable(TVideoControl control) => _device != null;

        public bool GetVideoControlMode(TVideoControl control) => _device.VideoControls.TryGetValue(control, out bool on) && on;

        public bool SetVideoControlMode2(TVideoControl control, bool on)
        {
            if (_device == null)
                return false;
            _device.VideoControls[control] = on;
            return true;
        }

        public bool SetVideoControlMode(bool flipHorizontal, bool flipVertical, bool externalTriggerEnable, bool trigger)
        {
            return SetVideoControlMode2(TVideoControl.vc_FlipHorizontal, flipHorizontal)
                && SetVideoControlMode2(TVideoControl.vc_FlipVertical, flipVertical)
                && SetVideoControlMode2(TVideoControl.vc_ExternalTriggerEnable, externalTriggerEnable)
                && SetVideoControlMode2(TVideoControl.vc_Trigger, trigger);
        }

        #endregion

        public void Dispose()
        {
            StopPreview();
            _logo?.Dispose();
            _frame?.Dispose();
        }
    }
}

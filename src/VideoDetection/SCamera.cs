using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace VideoDetection
{
    public class SCamera
    {
		#region Constant
        public const double DefaultFrameRate = 0.0d;
        public const int DefaultCameraIndex = 0;
        public const int DefaultResolutionIndex = 9;
		#endregion

		#region Properties
		//Camera Index
		public int Index
		{
			get;
			set;
		}
		//Camera Id
		public string DeviceId
		{
			get;
			set;
		}
		//Camera Name
		public string Name
		{
			get;
			set;
		}
		//Camera Resolution Index
		public int ResolutionIndex
		{
			get;
			set;
		}
		//Camera Resolution
		public Size Resolution
		{
			get;
			set;
		}
		//Camera Aspect Ratio
		public VidGrabNoForm.TAspectRatio AspectRatioIndex
		{
			get;
			set;
		}
		//Camera RGB Format
		public VidGrabNoForm.TFrameGrabberRGBFormat RGBCaptureFormatIndex
		{
			get;
			set;
		}
		//Camera Frame Rate
		public double FrameRate
		{
			get;
			set;
		}
		//Detect Red Color
		public bool DetectColorRed
		{
			get;
			set;
		}
		//Detect Blue Color
		public bool DetectColorBlue
		{
			get;
			set;
		}
		//Detect Green Color
		public bool DetectColorGreen
		{
			get;
			set;
		}
		//Detect Grey Scale
		public bool DetectGreyScale
		{
			get;
			set;
		}
		//Camera Is Active
		public bool Activated
		{
			get;
			set;
		}
		//Camera Icon Color
		public IconColor Color
		{
			get;
			set;
		}
		//Camera Control Props
		public Dictionary<VidGrabNoForm.TCameraControl, CameraParam> CameraControl
		{
			get;
			set;
		}
		//Video Control Props
		public Dictionary<VidGrabNoForm.TVideoControl, CameraParam> VideoControl
		{
			get;
			set;
		}
		//Video Quality Props
		public Dictionary<VidGrabNoForm.TVideoQuality, CameraParam> VideoQuality
		{
			get;
			set;
		}
		//Camera Control
        public CameraParam this[VidGrabNoForm.TCameraControl item]
		{
			get
			{
				// A missing key yields null instead of throwing; the setters below add or replace.
				return CameraControl.ContainsKey(item) ? CameraControl[item] : null;
			}
			set
			{
                if (CameraControl.ContainsKey(item))
				    CameraControl[item] = value;
                else
                    CameraControl.Add(item, value);
			}
		}
		//Video Control
        public CameraParam this[VidGrabNoForm.TVideoControl item]
		{
			get
			{
				return VideoControl.ContainsKey(item) ? VideoControl[item] : null;
			}
			set
			{
				if (VideoControl.ContainsKey(item))
					VideoControl[item] = value;
                else
                    VideoControl.Add(item, value);
			}
		}
		//Video Quality
        public CameraParam this[VidGrabNoForm.TVideoQuality item]
		{
			get
			{
				return VideoQuality.ContainsKey(item) ? VideoQuality[item] : null;
			}
			set
			{
				if (VideoQuality.ContainsKey(item))
					VideoQuality[item] = value;
                else
                    VideoQuality.Add(item, value);
			}
		}
		#endregion

		#region Constructor
        public SCamera()
        {
            CameraControl = new Dictionary<VidGrabNoForm.TCameraControl, CameraParam>();
            VideoControl = new Dictionary<VidGrabNoForm.TVideoControl, CameraParam>();
            VideoQuality = new Dictionary<VidGrabNoForm.TVideoQuality, CameraParam>();
        }
		#endregion

		#region Public Methods
		//Correct Camera Control Props
        public bool CorrectParams()
        {
            // True only when every enum member of all three groups has an entry; a null dictionary
            // compares as null and makes the result false.
            return CameraControl?.Count == Enum.GetNames(typeof(VidGrabNoForm.TCameraControl)).Length && VideoControl?.Count == Enum.GetNames(typeof(VidGrabNoForm.TVideoControl)).Length && VideoQuality?.Count == Enum.GetNames(typeof(VidGrabNoForm.TVideoQuality)).Length;
        }
		//Default Camera Init
		public void DefaultInit()
		{
			// Index and ResolutionIndex of -1 mark no camera or resolution chosen.
			Name = null;
			Index = -1;
			DeviceId = null;
			ResolutionIndex = -1;
			Resolution = Size.Empty;
			AspectRatioIndex = VidGrabNoForm.TAspectRatio.ar_Box;
			RGBCaptureFormatIndex = VidGrabNoForm.TFrameGrabberRGBFormat.fgf_Default;
			FrameRate = DefaultFrameRate;
            DetectColorRed = true;
			DetectColorGreen = false;
			DetectColorBlue = false; 
			DetectGreyScale = false;
			Activated = false;

			Color = IconColor.Disabled;
			// Rebuilds all three dictionaries with one default entry per enum member, so
			// CorrectParams is true afterwards.
			DefaultParamsInit();
		}
		//Default Parameters
        public void DefaultParamsInit()
        {
			DefaultCameraControlInit();
			DefaultVideoControlInit();
			DefaultVideoQualityInit();
        }
		//Parameters For Config
		public string GetConfigName()
		{
			return GetConfigName(Name);
		}
		//Init Camera Data
        public bool Init(VidGrabNoForm.VideoGrabber grabber)
        {
            if (grabber != null)
            {
				Name = grabber.VideoDeviceName;
				Index = grabber.VideoDevice;
                DeviceId = grabber.VideoDevicesId;
				Resolution = new Size(grabber.GetVideoWidthFromIndex(grabber.VideoSize), grabber.GetVideoHeightFromIndex(grabber.VideoSize));
				// The index is looked up by a "WIDTHxHEIGHT" string, for example "800x600", built
				// from the current video size.
				ResolutionIndex = grabber.VideoSizeIndex(Resolution.Width + "x" + Resolution.Height);
				AspectRatioIndex = grabber.Display_AspectRatio;
				RGBCaptureFormatIndex = grabber.FrameGrabberRGBFormat;
				FrameRate = grabber.FrameRate;
                DetectColorRed = grabber.MotionDetector_CompareRed;
				DetectColorGreen = grabber.MotionDetector_CompareGreen;
				DetectColorBlue = grabber.MotionDetector_CompareBlue;
				DetectGreyScale = grabber.MotionDetector_GreyScale;
                // VideoDevice of -1 means no device is selected, so the data counts as initialised
                // only with a real index.
                return Index != -1;
            }
            return false;
        }
		//Load Parameters
		public void LoadParams(VidGrabNoForm.VideoGrabber grabber)
		{
			LoadCameraControlParams(grabber);
			LoadVideoControlParams(grabber);
			LoadVideoQualityParams(grabber);
		}
		//Load Camera Control Parameters
		public void LoadCameraControlParams(VidGrabNoForm.VideoGrabber grabber)
		{
			if (CameraControl == null)
                CameraControl = new Dictionary<VidGrabNoForm.TCameraControl, CameraParam>();

            // The loop casts 0..count-1 to the enum, so it assumes the members are numbered
            // consecutively from zero.
            for (int i = 0; i < Enum.GetNames(typeof(VidGrabNoForm.TCameraControl)).Length; i++)
            {
                VidGrabNoForm.TCameraControl control = (VidGrabNoForm.TCameraControl)i;
                CameraParam param = null;
                if (CameraControl.ContainsKey(control))
                    param = CameraControl[control];
                else
                {
                    param = new CameraParam();
                    CameraControl.Add(control, param);
                }

                // Settings the device does not offer still get an entry but keep their stored
                // values.
                if (grabber.IsCameraControlSettingAvailable(control))
                {
                    // Activated is read back from the same dictionary entry, so the user's on/off
                    // choice survives while the device values are refreshed.
                    param.Activated = CameraControl[control].Activated;
                    param.Auto = grabber.CameraControlAuto(control);
                    param.Value = grabber.CameraControlValue(control);
                    param.MinValue = grabber.CameraControlMin(control);
                    param.MaxValue = grabber.CameraControlMax(control);
                }
            }
		}
		//Load Video Control Parameters
        public void LoadVideoControlParams(VidGrabNoForm.VideoGrabber grabber)
		{
			if (VideoControl == null)
                VideoControl = new Dictionary<VidGrabNoForm.TVideoControl, CameraParam>();

            for (int i = 0; i < Enum.GetNames(typeof(VidGrabNoForm.TVideoControl)).Length; i++)
            {
				VidGrabNoForm.TVideoControl control = (VidGrabNoForm.TVideoControl)i;
                CameraParam param = null;
                if (VideoControl.ContainsKey(control))
                    param = VideoControl[control];
                else
                {
                    param = new CameraParam();
                    VideoControl.Add(control, param);
                }
                
                if (grabber.IsVideoControlModeAvailable(control))
                {
                    param.Activated = VideoControl[control].Activated;
					param.Trigger = grabber.GetVideoControlMode(control);
				}
			}
		}
		//Load Video Quality Parameters
        public void LoadVideoQualityParams(VidGrabNoForm.VideoGrabber grabber)
		{	
			if (VideoQuality == null)
                VideoQuality = new Dictionary<VidGrabNoForm.TVideoQuality, CameraParam>();

            for (int i = 0; i < Enum.GetNames(typeof(VidGrabNoForm.TVideoQuality)).Length; i++)
            {
                VidGrabNoForm.TVideoQuality quality = (VidGrabNoForm.TVideoQuality)i;
                CameraParam param = null;
                if (VideoQuality.ContainsKey(quality))
                    param = VideoQuality[quality];
                else
                {
                    param = new CameraParam();
                    VideoQuality.Add(quality, param);
                }

                if (grabber.IsVideoQualitySettingAvailable(quality))
                {
                    param.Activated = VideoQuality[quality].Activated;
					param.Auto = grabber.VideoQualityAuto(quality);
					param.Value = grabber.VideoQualityValue(quality);
                    param.MinValue = grabber.VideoQualityMin(quality);
                    param.MaxValue = grabber.VideoQualityMax(quality);
                }
            }
		}
		//Setup Parameters
		public void SetupParams(VidGrabNoForm.VideoGrabber grabber, bool onlyActivated)
		{
			// Video control modes are applied before camera control and video quality.
			SetVideoControl(grabber, onlyActivated);
			SetCameraControl(grabber, onlyActivated);
			SetVideoQuality(grabber, onlyActivated);
		}
		//Setup Camera Control Parameters
		public void SetCameraControl(VidGrabNoForm.VideoGrabber grabber, bool onlyActivated)
		{
			// Settings are pushed only while the grabber is previewing; in any other state nothing
			// is sent.
			if (grabber != null && grabber.CurrentState == VidGrabNoForm.TCurrentState.cs_Preview)
			{
				Array values = Enum.GetValues(typeof(VidGrabNoForm.TCameraControl));
				foreach (VidGrabNoForm.TCameraControl control in values)
				{
					CameraParam param = this[control];
					// With onlyActivated true only activated entries are applied, with false only
					// the non-activated ones, so two calls cover every entry exactly once.
					if (grabber.IsCameraControlSettingAvailable(control) && param != null && ((onlyActivated && param.Activated) || (!onlyActivated && !param.Activated)))
                        grabber.SetCameraControl(control, param.Auto, false, (int)param.Value);
				}
			}
		}
		//Setup Video Control Parameters
		public void SetVideoControl(VidGrabNoForm.VideoGrabber grabber, bool onlyActivated)
		{
			if (grabber != null && grabber.CurrentState == VidGrabNoForm.TCurrentState.cs_Preview)
			{
				Array values = Enum.GetValues(typeof(VidGrabNoForm.TVideoControl));
				foreach (VidGrabNoForm.TVideoControl control in values)
				{
					CameraParam param = this[control];
					if (grabber.IsVideoControlModeAvailable(control) && param != null && ((onlyActivated && param.Activated) || (!onlyActivated && !param.Activated)))
                        grabber.SetVideoControlMode2(control, param.Trigger);
				}
			}
		}
		//Setup Video Quality Parameters
        public bool SetVideoQuality(VidGrabNoForm.VideoGrabber grabber, bool onlyActivated)
        {
            bool result = false;

            if (grabber != null && grabber.CurrentState == VidGrabNoForm.TCurrentState.cs_Preview)
            {
                Array values = Enum.GetValues(typeof(VidGrabNoForm.TVideoQuality));
                foreach (VidGrabNoForm.TVideoQuality quality in values)
                {
                    CameraParam param = this[quality];
                    // The same activated filter as for camera control applies here.
                    if (grabber.IsVideoQualitySettingAvailable(quality) && param != null && ((onlyActivated && param.Activated) || (!onlyActivated && !param.Activated)))
                    {
                        grabber.SetVideoQuality(quality, param.Auto, false, (int)param.Value);
                        result = true;
					}
				}
			}
            // True if at least one quality setting was sent to the grabber.
            return result;
		}
        public enum IconColor
        {
            Disabled = -1,
            Green,
            Blue,
            Red,
            Yellow
        }
		#endregion

		#region Static Methods
		//Parameters For Config
		public static string GetConfigName(string cameraName)
		{
			// Removes all whitespace, so "My Cam" becomes "MyCam"; null or empty names give null.
			return !string.IsNullOrEmpty(cameraName) ? Regex.Replace(cameraName, @"\s+", "") : null;
		}
		#endregion

        #region Default Camera Params
		//Camera Control
		private void DefaultCameraControlInit()
		{
            // Clearing first keeps Add from throwing on keys that already exist.
            CameraControl.Clear();
			for (int i = 0; i < Enum.GetNames(typeof(VidGrabNoForm.TCameraControl)).Length; i++)
                CameraControl.Add((VidGrabNoForm.TCameraControl)i, new CameraParam(true, 1M, false));
		}
		//Video Control
		private void DefaultVideoControlInit()
		{
            VideoControl.Clear();
			for (int i = 0; i < Enum.GetNames(typeof(VidGrabNoForm.TVideoControl)).Length; i++)
                VideoControl.Add((VidGrabNoForm.TVideoControl)i, new CameraParam(true, false, false));
		}
		//Video Quality
		private void DefaultVideoQualityInit() 
		{
            VideoQuality.Clear();
			for (int i = 0; i < Enum.GetNames(typeof(VidGrabNoForm.TVideoQuality)).Length; i++)
                VideoQuality.Add((VidGrabNoForm.TVideoQuality)i, new CameraParam(true, 1M, false));
		}
        #endregion

		//Static
		public static readonly string DefaultCameraName = "Logitech HD Webcam C615";
		public static readonly Size DefaultResolution = new Size(800, 600);
	}
}

using System;
using Emgu.CV;
using Emgu.CV.Structure;

namespace VideoDetection
{
    public class LogicValue
    {
        #region Precalculated Value

        private int _resolution;
        public int Index { get; set; }
        public AutomationFireMode AutomaticFire { get; set; }
        public int CountSkip { get; set; }
        public bool StartLogic { get; set; }
        /// <summary>
        /// Each read counts a frame while capture is enabled; it turns true once after SkipFrames
        /// reads, then disables capture.
        /// </summary>
        public bool StartCapture
        {
            get
            {
                if (EnableCapture)
                {
                    if (CountSkip++ >= DetectionLogic.SkipFrames)
                    {
                        EnableCapture = false;
                        return true;
                    }
                }

                return false;
            }
        }
		public int EndDeadspotFrame { get; set; }
		public bool EnableCapture { get; set; }
        public int FirstFrame { get; set; }
        public int MissedDetecionInAutomationFire { get; set; }
        public int Resolution 
        { 
            get { return _resolution; }
            set
            {
                // Values outside MinResolution..MaxResolution fall back to DefaultResolution, and
                // the squared radius is cached for OnHit.
                _resolution = value >= DetectionLogic.MinResolution && value <= DetectionLogic.MaxResolution ? value : DetectionLogic.DefaultResolution;
                SquareResolution = _resolution * _resolution;
            }
        }
        private int SquareResolution { get; set; }
		public bool ShotIsMade { get; set; }
		public int ShotX { get; set; }
		public int ShotY { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int DeadZone { get; set; }
        public int Threshold { get; set; }

        #endregion

        #region Constructors

		public LogicValue()
		{
			DefaultInit(DetectionLogic.DefaultDeadZone, DetectionLogic.DefaultThreshold);
			Resolution = DetectionLogic.DefaultResolution;
		}
        public LogicValue(LogicValue logic, int index)
        {
            DefaultInit(DetectionLogic.DefaultDeadZone, DetectionLogic.DefaultThreshold);

            Index = index;
            DeadZone = logic.DeadZone;
			Threshold = logic.Threshold;
			Resolution = logic.Resolution;
		}

		#endregion

		#region Logic Method

		public void DefaultInit(int deadZone = DetectionLogic.DefaultDeadZone, int threshold = DetectionLogic.DefaultThreshold)
		{
            StartLogic = true;
            FirstFrame = 0;
			EndDeadspotFrame = 0;
			ShotIsMade = false;
            EnableCapture = false;
            CountSkip = 0;
            ShotX = DetectionLogic.UndefinedCoord;
            ShotY = DetectionLogic.UndefinedCoord;
            MissedDetecionInAutomationFire = 0;
            AutomaticFire = AutomationFireMode.Undefined;
			DeadZone = deadZone;
			Threshold = threshold;
		}
        /// <summary>
        /// Returns true once per shot: the spot must stay within Resolution of its starting point
        /// for Threshold frames, then DeadZone frames pass before a new shot can start.
        /// </summary>
        public bool RunLogic(int frame, int x, int y, LogicValue[] logicArray)
        {
            // FirstFrame of 0 means no tracking yet, so a frame number of 0 itself starts tracking
            // anew on each call.
            if (FirstFrame == 0)
            {
                FirstFrame = frame;
                X = x;
                Y = y;
            }

            if (ShotIsMade && frame - FirstFrame >= DeadZone)
            {
                ShotIsMade = false;
                EndDeadspotFrame = frame;
                FirstFrame = frame;
                X = x;
                Y = y;
            }
            else if (!ShotIsMade)
            {
                // The previous shot position is forgotten once more than DeadZone frames have
                // passed since the dead zone ended.
                if (ShotX != DetectionLogic.UndefinedCoord && frame - EndDeadspotFrame > DeadZone)
                {
                    ShotX = DetectionLogic.UndefinedCoord;
                    ShotY = DetectionLogic.UndefinedCoord;
                }

				if (frame - FirstFrame >= Threshold)
                {
                    if (logicArray != null)
                    {
                        for (int i = 0; i < logicArray.Length; i++)
                        {
                            // A spot near a shot another channel made or just finished is taken as
                            // that channel's and ignored, which stops one laser counting on two
                            // channels.
                            if (logicArray[i].Index != Index 
                                && (logicArray[i].ShotIsMade || frame - logicArray[i].EndDeadspotFrame <= DeadZone) 
                                && OnHit(logicArray[i].ShotX, logicArray[i].ShotY))
                            {
                                FirstFrame = 0;
                                return false;
                            }
                        }
                    }

                    if (OnHit(x, y))
                    {
                        // The hit is recorded at the start point X,Y, not at the current x,y.
                        ShotX = X;
                        ShotY = Y;
                        ShotIsMade = true;
                        FirstFrame = frame;
                        return true;
                    }
                    else
                        FirstFrame = 0;
                }
            }

            return false;
        }
        /// <summary>
        /// Single-channel variant with no cross-channel check; misses are counted to detect when
        /// automatic fire has stopped.
        /// </summary>
        public bool RunSimpleLogic(int frame, int x, int y)
        {
            if (StartLogic)
            {
                StartLogic = false;
                FirstFrame = frame;
                X = x;
                Y = y;
                if (AutomaticFire == AutomationFireMode.End)
                    AutomaticFire = AutomationFireMode.Undefined;
            }
            else if (ShotIsMade && frame - FirstFrame >= DeadZone)
            {
                StartLogic = true;
                ShotIsMade = false;        
                FirstFrame = frame;
            }
            if (!ShotIsMade && frame - FirstFrame >= Threshold)
            {
                if (OnHit(x, y))
                {
                    ShotIsMade = true;
                    FirstFrame = frame;
                    MissedDetecionInAutomationFire = 0;
                    AutomaticFire = AutomationFireMode.RunOn;
                    return true;
                }
                else
                {
                    MissedDetecionInAutomationFire++;
                    StartLogic = true;
                    // More than MaxMissedDetection misses since the last hit end automatic fire;
                    // the next start resets it to Undefined.
                    if (MissedDetecionInAutomationFire > DetectionLogic.MaxMissedDetection && AutomaticFire == AutomationFireMode.RunOn)
                        AutomaticFire = AutomationFireMode.End;
                }
            }

            return false;
        }
        /// <summary>
        /// Hit when the squared distance is below Resolution squared; with Resolution 50 a move of
        /// 30,40 gives 2500, which is not below 2500, so it misses.
        /// </summary>
        private bool OnHit(int x, int y)
        {
            if (x == X && y == Y)
				return true;
            else
            {
                int x1 = x - X;
                int y1 = y - Y;
                return (long)x1 * x1 + (long)y1 * y1 < SquareResolution;
            }
        }

		#endregion
    }

    public class DetectionLogic
    {
		#region Constants
        //1..8
		public const int MinChannels = 1;
        public const int MaxChannels = MinChannels * 8;
        public const int DefaultChannels = MinChannels;

        //1..100
		public const int MinResolution = 1;
        public const int MaxResolution = MinResolution * 100;
        public const int DefaultResolution = 50;

        //1..100
		public const int MinDeadspot = 1;
        public const int MaxDeadspot = MinDeadspot * 100;
        public const int DefaultDeadZone = 2;

        //0..6
		public const int MinIndexCanny = 0;
		public const int MaxIndexCanny = MinIndexCanny + 6;
		public const int DefaultIndexCanny = 2;

        //0..30
		public const int MinThreshold = 0;
        public const int MaxThreshold = MinThreshold + 30;
        public const int DefaultThreshold = 0;

        public const int SkipFrames = 15;
        public const int UndefinedCoord = -32000;
        public const int MaxMissedDetection = 1;
		#endregion

		#region Properties
		//Detection Params
		public DetectionParam Param
		{
			get;
			set;
		}
		//Default Logic
		public LogicValue Single
		{
			get
			{
				return _logicArray[0];
			}
			set
            {
				_logicArray[0] = value;
			}
		}
		//Logic For Selected Channel
		public LogicValue this[int channel]
		{
			get
			{
				// Channels past the array end fall back to channel 0 instead of throwing.
				return channel < _logicArray.Length ? _logicArray[channel] : _logicArray[0];
			}
		}
        private LogicValue[] _logicArray;
        #endregion
		
		#region Constructors
		//Default Init
        public DetectionLogic()
        {
            Param = new DetectionParam();
            Param.DefaultInit();
            Init(null);
        }
        //Custom Init
        public DetectionLogic(int numChannels, int deadZone, int threshold)
        {
            Param = new DetectionParam
			{
				IndexCanny = DetectionLogic.DefaultIndexCanny,
				NumberOfChannels = numChannels,
				DeadZone = deadZone,
				Threshold = threshold,
				DetectAutomaticFiring = false,
				UseSimpleLogic = false,
			};
			Init(new LogicValue[Param.NumberOfChannels]);
        }
        //Compatibility with old version
        public DetectionLogic(LogicValue logic) : this()
		{
			if (logic != null)
				Single = logic;
		}
		#endregion

		#region Public Methods
        //Init Logics
        public void Init(LogicValue[] logicArray)
        {
			// A null or empty array is replaced by a single channel, so _logicArray always has at
			// least one entry.
			if (logicArray?.Length > 0)
                _logicArray = logicArray;
            else
                _logicArray = new LogicValue[1];

            for (int i = 0; i < _logicArray.Length; i++)
            {
                if (_logicArray[i] == null)
                    _logicArray[i] = new LogicValue();
				LogicValue logic = _logicArray[i];
				logic.DefaultInit();
				logic.Index = i;
            }
        }
		//Prepare Before Detection Procces 
		public void Prepare()
		{
			foreach (LogicValue logic in _logicArray)
			{
				// Copies the current dead zone and threshold into every channel and resets its
				// state.
				logic.DefaultInit(Param.DeadZone, Param.Threshold);
			}
		}
        //Calculate
        public bool RunLogic(int channel, int frame, int x, int y)
        {
            // Unlike the indexer, channel is not range-checked here.
            return Param.UseSimpleLogic ? _logicArray[channel].RunSimpleLogic(frame, x, y) : _logicArray[channel].RunLogic(frame, x, y, _logicArray);
        }
		#endregion
    }
}

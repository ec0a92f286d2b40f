using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;

namespace VideoDetection
{
    public struct SPoint
    {
        public static readonly SPoint Empty;
        public int X { get; set; }
        public int Y { get; set; }
        
        [Newtonsoft.Json.JsonIgnore] public string XY => $"[{X},{Y}]";
        
        public static implicit operator Point(SPoint p)
        {
            return new Point(p.X, p.Y);
        }
        
        public SPoint(int x, int y)
        {
            X = x; Y = y;
        }

        public SPoint(Point p)
        {
            X = p.X; Y = p.Y;
        }
    }

    public class DetectionParam
    {
        private int _channels;
        private int _deadZone;
        private int _indexCanny;
        private int _threshold;
        private bool _useSimpleLogic;

        /// <summary>
        /// Values outside 1..100 fall back to 2 rather than being clamped.
        /// </summary>
        public int DeadZone
        {
            get => _deadZone;
            set => _deadZone = (DetectionLogic.MinDeadspot <= value && value <= DetectionLogic.MaxDeadspot) ? value : DetectionLogic.DefaultDeadZone;
        }
        public bool DetectAutomaticFiring { get; set; }
        public int IndexCanny
        {
            get => _indexCanny;
            // Values outside 0..6 fall back to Config.Constants.DefaultIndexCanny.
            set => _indexCanny = (DetectionLogic.MinIndexCanny <= value && value <= DetectionLogic.MaxIndexCanny) ? value : Config.Constants.DefaultIndexCanny;
        }
        public int NumberOfChannels
        {
            get => _channels;
            // Values outside 1..8 fall back to 1.
            set => _channels = (DetectionLogic.MinChannels <= value && value <= DetectionLogic.MaxChannels) ? value : DetectionLogic.DefaultChannels;
        }

        public int Threshold
        {
            get => _threshold;
            // Values outside 0..30 fall back to 0.
            set => _threshold = (DetectionLogic.MinThreshold <= value && value <= DetectionLogic.MaxThreshold) ? value : DetectionLogic.DefaultThreshold;
        }
        public bool UseSimpleLogic
        {
            get => _useSimpleLogic;
            // Simple logic forces one channel; this setter runs last in Init, so it overrides any
            // channel count passed there.
            set { _useSimpleLogic = value; if (_useSimpleLogic) _channels = 1; }
        }

        public DetectionParam()
        {
            DefaultInit(); 
        }

        public DetectionParam(DetectionParam param)
        {
            Init(param.IndexCanny, param.NumberOfChannels, param.DeadZone, param.Threshold, param.DetectAutomaticFiring, param.UseSimpleLogic);
        }

        public void DefaultInit()
        {
            Init(Config.Constants.DefaultIndexCanny, DetectionLogic.DefaultChannels, DetectionLogic.DefaultDeadZone, DetectionLogic.DefaultThreshold, false, false);
        }

        public void Init(int indexCanny, int numChannels, int deadZone, int threshold, bool detectAutomaticFiring, bool useSimpleLogic)
        {
            DeadZone = deadZone; 
            DetectAutomaticFiring = detectAutomaticFiring; 
            IndexCanny = indexCanny; 
            NumberOfChannels = numChannels; 
            Threshold = threshold; 
            UseSimpleLogic = useSimpleLogic; 
        }
    } 
    
    /// <summary>
    /// Four-corner camera quadrilateral mapped onto a target rectangle; corners are indexed 0..3 by
    /// Coordinate, with 0 and 1 on top and 3 and 0 on the left.
    /// </summary>
    public class DetectionZone
    {
        public const int MinSensitivityLevel = 0;
        public const int MaxSensitivityLevel = 9;
        public const int DefaultSensitivityLevel = 5;
        public const int DefaultMinFieldIndex = 0;
        public const float LimitHorizonAngle = 5.0f;

        // Матрица для определения точек экрана в относительных координатах
        // Matrix for determin points of the screen in relative coordinates
        private Point[] _matrix;
        // Размеры минимального поля для Zone
        private int _minFieldWidth, _minFieldWidth2,  _minFieldHeight, _minFieldHeight2;
        /// <summary>
        /// Camera-pixel corners; the cell grid in _matrix is derived from these by dividing by the
        /// min field size.
        /// </summary>
        private Point[] _pixels;
        private int _sensitivityLevel;
        private Game.GameRegion[] _gameRegions;
        // для вычисления размеров целей
        private float _sizeRatio;
        private float _tangent1;
        private float _tangent2;
        private int _cameraWidth, _cameraHeight;

        /// <summary>Aspect width ratio(Target Width / Drawing width).</summary>
        private float _aspectWidthRatio;
        /// <summary>Aspect height ratio(Target Height / Drawing height).</summary>
        private float _aspectHeightRatio;
        
        public int ResolutionIndex { get; set; }
        public SPoint[] Coordinates { get; set; }
        
        public int SX { get; set; }
        public int SY { get; set; }
        public int SensitivityLevel
        {
            get => _sensitivityLevel;
            // Values outside 0..9 fall back to 5; the setter never clamps.
            set => _sensitivityLevel = (MinSensitivityLevel <= value && value <= MaxSensitivityLevel) ? value : DefaultSensitivityLevel;
        }

        [Newtonsoft.Json.JsonIgnore] public bool CanDetect { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Size CameraResolution
        {
            get => new Size(_cameraWidth, _cameraHeight);
            set { _cameraWidth = value.Width; _cameraHeight = value.Height; }
        }

        [Newtonsoft.Json.JsonIgnore] public int CameraWidth => _cameraWidth;
        [Newtonsoft.Json.JsonIgnore] public int CameraHeight => _cameraHeight;

        [Newtonsoft.Json.JsonIgnore]
        public Rectangle DiscribedMatrixRectangle
        {
            get
            {
                // Smallest axis-aligned rectangle around the grid corners, in min-field cells.
                int x = Math.Min(_matrix[0].X, _matrix[3].X);
                int y = Math.Min(_matrix[0].Y, _matrix[1].Y);
                int right = Math.Max(_matrix[1].X, _matrix[2].X);
                int bottom = Math.Max(_matrix[2].Y, _matrix[3].Y);

                return new Rectangle(x, y, right - x, bottom - y);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public Rectangle DiscribedPixelRectangle
        {
            get
            {
                int x = Math.Min(_pixels[0].X, _pixels[3].X);
                int y = Math.Min(_pixels[0].Y, _pixels[1].Y);
                int right = Math.Max(_pixels[1].X, _pixels[2].X);
                int bottom = Math.Max(_pixels[2].Y, _pixels[3].Y);

                return new Rectangle(x, y, right - x, bottom - y);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public int MinFieldIndex
        {
            get
            {
                // Inverse of SetMinField; any width other than 2, 4, 8 or 16 yields -1.
                switch (MinField.Width)
                {
                    case 2: return 0;
                    case 4: return 1;
                    case 8: return 2;
                    case 16: return 3;
                    default: return -1;
                }
            }
            set => SetMinField(value);
        }

        [Newtonsoft.Json.JsonIgnore]
        public Size MinField
        {
            get => new Size(_minFieldWidth, _minFieldHeight);
            set
            {
                _minFieldWidth = value.Width;
                _minFieldHeight = value.Height;
                // Half sizes round up, e.g. width 5 gives 3; they shift a cell index to its centre
                // in GetTargetPoint.
                _minFieldWidth2 = (int)Math.Ceiling(_minFieldWidth / 2.0f);
                _minFieldHeight2 = (int)Math.Ceiling(_minFieldHeight / 2.0f);
                // The grid is recomputed from the current pixel corners, so changing MinField
                // keeps the corners in pixels.
                SetMatrix();
            }
        }

        [Newtonsoft.Json.JsonIgnore] public int MinFieldHeight => _minFieldHeight;
        [Newtonsoft.Json.JsonIgnore] public int MinFieldWidth => _minFieldWidth;

        [Newtonsoft.Json.JsonIgnore]
        public float BottomToHorizon => BottomWidth != 0 ? (float)(Math.Atan2(Math.Abs(_pixels[2].Y - _pixels[3].Y), BottomWidth) * 180 / Math.PI) : 0f;

        [Newtonsoft.Json.JsonIgnore]
        public float TopToHorizon => TopWidth != 0 ? (float)(Math.Atan2(Math.Abs(_pixels[0].Y - _pixels[1].Y), TopWidth) * 180 / Math.PI) : 0f;

        [Newtonsoft.Json.JsonIgnore]
        public Size CameraGrid => (_minFieldWidth != 0 && _minFieldHeight != 0) ? new Size(_cameraWidth / _minFieldWidth, _cameraHeight / _minFieldHeight) : Size.Empty;

        [Newtonsoft.Json.JsonIgnore]
        public Game.GameRegion[] GameRegions => _gameRegions;

        [Newtonsoft.Json.JsonIgnore]
        public Point this[Coordinate cr]
        {
            get => _pixels[(int)cr];
            set => SetCoordinate(cr, value);
        }

        [Newtonsoft.Json.JsonIgnore]
        public Point[] Pixels
        {
            get => _pixels;
            set => _pixels = value;
        }

        [Newtonsoft.Json.JsonIgnore] public bool IsCorrectParams { get; private set; }

        /// <summary>
        /// A zone counts as empty only when all four corners are at the origin.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsEmpty => (_pixels[0] == Point.Empty && _pixels[1] == Point.Empty && _pixels[2] == Point.Empty && _pixels[3] == Point.Empty);

        [Newtonsoft.Json.JsonIgnore]
        public bool IsGridCorrect => !(_matrix[1].X <= _matrix[0].X || _matrix[2].X <= _matrix[3].X || _matrix[2].Y <= _matrix[1].Y || _matrix[3].Y <= _matrix[0].Y);

        [Newtonsoft.Json.JsonIgnore] public bool IsRectangle { get; private set; }

        /// <summary>Maximum width of pixel(in)</summary>
        [Newtonsoft.Json.JsonIgnore] public int LinearPixelWidth => Math.Max(BottomWidth, TopWidth);
        /// <summary>Matrix height.</summary>
        [Newtonsoft.Json.JsonIgnore] public int Height { get; private set; }
        /// <summary>Matrix upper matrix marix width.</summary>
        [Newtonsoft.Json.JsonIgnore] public int TopWidth { get; private set; }
        /// <summary>Matrix lower matrix marix width.</summary>
        [Newtonsoft.Json.JsonIgnore] public int BottomWidth { get; private set; }

        [Newtonsoft.Json.JsonIgnore]
        public Point TargetLocation => new Point(TargetX, TargetY);

        [Newtonsoft.Json.JsonIgnore]
        public Size TargetSize => new Size(TargetWidth, TargetHeight);

        [Newtonsoft.Json.JsonIgnore]
        public Rectangle TargetRegion => new Rectangle(TargetX, TargetY, TargetWidth, TargetHeight);

        [Newtonsoft.Json.JsonIgnore] public int TargetX { get; private set; }
        [Newtonsoft.Json.JsonIgnore] public int TargetY { get; private set; }
        [Newtonsoft.Json.JsonIgnore] public int TargetHeight { get; private set; }
        [Newtonsoft.Json.JsonIgnore] public int TargetWidth { get; private set; }

        public DetectionZone()
        {
            ResolutionIndex = -1;

            _matrix = new Point[4];
            _pixels = new Point[4];
            Coordinates = new SPoint[4];
            Init();
        }

        /// <summary>
        /// The constructor chain resets the state first, then copies; SetTargetRegion must come
        /// after SetAllCoordinates because it needs IsCorrectParams.
        /// </summary>
        public DetectionZone(DetectionZone zone) : this()
        {
            ResolutionIndex = zone.ResolutionIndex;

            _cameraWidth      = zone._cameraWidth;
            _cameraHeight     = zone._cameraHeight;
            _minFieldWidth    = zone._minFieldWidth;
            _minFieldHeight   = zone._minFieldHeight;
            _minFieldWidth2   = (int)Math.Ceiling(_minFieldWidth / 2.0f);
            _minFieldHeight2  = (int)Math.Ceiling(_minFieldHeight / 2.0f);
            _sensitivityLevel = zone._sensitivityLevel;
            SX                = zone.SX;
            SY                = zone.SY;

            SetAllCoordinates(zone._pixels);
            SetTargetRegion(zone.TargetRegion);
        }

        /// <summary>
        /// Returns 1 for an enabled region, -1 for a disabled one and 0 when no region hits; the
        /// first match wins, so the order set in SetupGameRegions matters.
        /// </summary>
        public int ContainsInGameRegion(int x, int y)
        {
            if (_gameRegions?.Length > 0)
            {
                foreach (var region in _gameRegions)
                {
                    if (region.Contains(x, y)) return region.DisableDetection ? -1 : 1;
                }
            }
            return 0;
        }
        
        public bool CorrectHorizon() => CorrectHorizonInt(true) && CorrectHorizonInt(false);
        
        public Point GetMatrixCoordinate(Coordinate cr) => _matrix[(int) cr];

        /// <summary>
        /// Builds one space-separated row of digits per grid line: cells inside the matrix bounds
        /// hold the sensitivity digit and all others hold '0'. It returns null without a resolution
        /// or field, and an empty string when the zone is wider than the grid.
        /// </summary>
        public string GetSensitivityMatrix(ref int cameraWidth, ref int cameraHeight)
        {
            if (CameraResolution == Size.Empty || MinField == Size.Empty) return null;
            // SensitivityLevel is kept within 0..9, so its first character is the whole value.
            var fill = _sensitivityLevel.ToString()[0];
            var r = DiscribedMatrixRectangle;
            cameraWidth = CameraResolution.Width / MinField.Width;
            cameraHeight = CameraResolution.Height / MinField.Height;
            int endIndex = cameraWidth - r.Right;
            if (endIndex < 0) return "";
                    
            string zeros = new string('0', cameraWidth) + " ";
            string bits  = new string('0', r.Left) + new string(fill, r.Width) + new string('0', endIndex) + " ";
            string step  = "";
            for (int y = 0; y < cameraHeight; y++)
            {
                if (y >= GetMatrixCoordinate(Coordinate.Min).Y && y < GetMatrixCoordinate(Coordinate.Max).Y) step += bits;
                else step += zeros;
            }
            step = step.TrimEnd(' ');
            return step;
        }
        
        // Для вычисления координат целей(визуализация на экране камеры)
        public Point GetTargetPoint(int x, int y)
        {
            if (IsCorrectParams)
            {
                // Move from cell origin to cell centre before mapping.
                x += _minFieldWidth2;
                y += _minFieldHeight2;
                float leftDiff  = x - _pixels[3].X;
                float topDiff   = y - _pixels[0].Y;
                float bottomDiff= _pixels[3].Y - y;
                // The horizontal offset of the left edge at this row and the edge width at this
                // row interpolate the trapezoid; x is scaled from that width to TargetWidth.
                float R1        = bottomDiff * _tangent1;
                float R         = topDiff * _sizeRatio + TopWidth;
                float vx        = ((leftDiff - R1) * TargetWidth) / R;
                float vy        = topDiff * _aspectHeightRatio;
                return Point.Round(new PointF(vx, vy));
            }
            return Point.Empty;
        }
        
        // Для отображения заданных целей(в относительных пикселях) в координатах камеры
        public Point GetCameraPoint(Point p)
        {
            if (_aspectHeightRatio != 0 && TargetWidth != 0)
            {
                // Inverse of GetTargetPoint; it returns the point unchanged until a target region
                // is set.
                float Y         = p.Y / _aspectHeightRatio;
                float R         = Y * _sizeRatio + TopWidth;
                float y         = Y + _pixels[0].Y - _minFieldHeight2;
                float bottomDff = _pixels[3].Y - y - _minFieldHeight2;
                float R1        = bottomDff * _tangent1;
                float vx        = (p.X * R / TargetWidth + R1);
                float x         = vx + _pixels[3].X - _minFieldWidth2;
                return Point.Round(new PointF(x, y));
            }
            return p;
        }
        
        // Вызов при конструкторе и при загрузке конфигурации
        public void Init()
        {
            ClearZone();
            ClearParams();
        }

        // Вызов в конструкторе формы из конфигурации
        public bool InitCoordinates()
        {
            if (Coordinates != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    // Copies only the pixels; _matrix and derived parameters stay unchanged until
                    // CalculateParams runs.
                    _pixels[i].X = Coordinates[i].X;
                    _pixels[i].Y = Coordinates[i].Y;
                }
                return true;
            }
            Coordinates = new SPoint[4];
            ClearZone();
            return false;
        }

        public bool SetAllCoordinates(Point[] points)
        {
            if (points != null)
            {
                // Expects at least four points; more are ignored.
                for (int i = 0; i < 4; i++) SetCoordinateInt(i, points[i].X, points[i].Y);
                return CalculateParams();
            }
            ClearZone();
            return false;
        }
        
        public bool SetCoordinate(Coordinate cr, Point p)
        {
            SetCoordinateInt(cr, p.X, p.Y);
            return CalculateParams();
        }

        public bool SetCoordinate(Coordinate cr, int x, int y)
        {
            SetCoordinateInt(cr, x, y);
            return CalculateParams();
        }

        public bool SetCoordinate(Coordinate cr, Axis axis, int value)
        {
            int x = axis == Axis.X ? value : _pixels[(int)cr].X;
            int y = axis == Axis.Y ? value : _pixels[(int)cr].Y;
            SetCoordinateInt(cr, x, y);
            return CalculateParams();
        }

        public bool SetCoordinate(string corner, int value)
        {
            Coordinate cr = Coordinate.Get(corner);
            Axis axis = Axis.Get(corner);
            return SetCoordinate(cr, axis, value);
        }

        private void SetMatrix()
        {
            // Left corners round down and right corners round up, so the grid always covers the
            // pixel quadrilateral.
            _matrix[0].X = (int)Math.Floor(_pixels[0].X / (float)_minFieldWidth);
            _matrix[0].Y = (int)Math.Floor(_pixels[0].Y / (float)_minFieldHeight);
            _matrix[1].X = (int)Math.Ceiling(_pixels[1].X / (float)_minFieldWidth);
            _matrix[1].Y = (int)Math.Floor(_pixels[1].Y / (float)_minFieldHeight);
            _matrix[2].X = (int)Math.Ceiling(_pixels[2].X / (float)_minFieldWidth);
            _matrix[2].Y = (int)Math.Ceiling(_pixels[2].Y / (float)_minFieldHeight);
            _matrix[3].X = (int)Math.Floor(_pixels[3].X / (float)_minFieldWidth);
            _matrix[3].Y = (int)Math.Ceiling(_pixels[3].Y / (float)_minFieldHeight);
        }

        public int SetMinField(int index)
        {
            switch (index)
            {
                // Any index other than 1..3 selects 2x2 and returns 0.
                case 1: MinField = new Size(4, 4); break;
                case 2: MinField = new Size(8, 8); break;
                case 3: MinField = new Size(16, 16); break;
                default: MinField = new Size(2, 2); index = 0; break;
            }
            return index;
        }

        public bool SetMaxZone(Size resolution)
        {
            if (resolution != Size.Empty)
            {
                SetCoordinateInt(Coordinate.Min, 0, 0);
                SetCoordinateInt(Coordinate.Right, resolution.Width, 0);
                SetCoordinateInt(Coordinate.Max, resolution.Width, resolution.Height);
                SetCoordinateInt(Coordinate.Left, 0, resolution.Height);
                return CalculateParams();
            }
            ClearZone();
            ClearParams();
            return false;
        }
        
        public bool SetTargetRegion(Rectangle region)
        {
            TargetX = region.X;
            TargetY = region.Y;
            TargetWidth = region.Width;
            TargetHeight = region.Height;
            if (IsCorrectParams)
            {
                // Needs the widths and height from a successful CalculateParams, otherwise the
                // ratios would divide by zero.
                _aspectWidthRatio = TargetWidth / (float)Math.Max(BottomWidth, TopWidth);
                _aspectHeightRatio = TargetHeight / (float)Height;
                return true;
            }
            return false;
        }

        public void SetupGameRegions(Game.GameRegion[] gameRegions, Size gameResolution, int numActiveRegions)
        {
            if (gameRegions != null && gameRegions.Length != 0 && gameResolution != Size.Empty && numActiveRegions != 0)
            {
                // Copies the first numActiveRegions entries; the count must not exceed
                // gameRegions.Length.
                _gameRegions = new Game.GameRegion[numActiveRegions];
                for (int i = 0; i < numActiveRegions; i++) _gameRegions[i] = new Game.GameRegion(gameRegions[i]);
                if (TargetSize != gameResolution)
                {
                    float wr = TargetWidth / (float)gameResolution.Width;
                    float hr = TargetHeight / (float)gameResolution.Height;

                    // Rescales regions from game resolution to target size, e.g. 1920 wide onto
                    // 238 gives a factor of about 0.124.
                    foreach (var region in _gameRegions) region.Region = Rectangle.Round(new RectangleF(region.Location.X * wr, region.Location.Y * hr, region.Size.Width * wr, region.Size.Height * hr));
                }
                // False sorts first, so disabled regions are tested before enabled ones and
                // exclusion wins where they overlap.
                _gameRegions = _gameRegions.OrderBy(region => region.EnableDetection).ToArray();
            }
            else _gameRegions = null;
        }

        // Метод для изменения параметров отображения зон поиска и целей
        private bool CalculateParams()
        {
            if (IsEmpty) return false;
            // Ширина верхней линии
            TopWidth = _pixels[Coordinate.Right].X - _pixels[Coordinate.Min].X;
            // Ширина нижней линии
            BottomWidth = _pixels[Coordinate.Max].X - _pixels[Coordinate.Left].X;
            // Высота
            Height = _pixels[Coordinate.Max].Y - _pixels[Coordinate.Right].Y;
            // A degenerate or inverted quadrilateral wipes both the corners and all settings,
            // including the min field and sensitivity.
            if (TopWidth < 1 || BottomWidth < 1 || Height < 1)
            {
                ClearZone();
                ClearParams();
            }
            else
            {
                // Количество видимых пикселей(сверху и снизу) разницы координат между соответствующими точками
                _tangent1   = (float)(_pixels[Coordinate.Min].X - _pixels[Coordinate.Left].X) / Height;
                _tangent2   = (float)(_pixels[Coordinate.Max].X - _pixels[Coordinate.Right].X) / Height;
                // Width growth per row from top to bottom edge, e.g. top 100, bottom 140, height
                // 200 gives 0.2.
                _sizeRatio  = (float)(BottomWidth - TopWidth) / Height;
                IsCorrectParams = true;
            }
            return IsCorrectParams;
        }

        private void ClearParams()
        {
            SetMinField(DefaultMinFieldIndex);
            _sensitivityLevel = DefaultSensitivityLevel;
            CanDetect = false;
            SY = SX = BottomWidth = Height = TopWidth = 0;
            _aspectHeightRatio = _aspectWidthRatio = _sizeRatio = _tangent2 = _tangent1 = 0.0f;
            IsRectangle = false;
            IsCorrectParams = false;
            TargetY = TargetX = TargetHeight = TargetWidth = 0;
        }

        private void ClearZone()
        {
            for (int i = 0; i < 4; i++)
            {
                _matrix[i] = Point.Empty;
                _pixels[i] = Point.Empty;
                Coordinates[i] = SPoint.Empty;
            }
        }

        private bool CorrectHorizonInt(bool isTop)
        {
            float angle = isTop ? TopToHorizon : BottomToHorizon;
            // Levels a nearly flat edge (up to 5 degrees) by snapping both corners to the outer Y;
            // steeper edges fail, and an already flat edge succeeds.
            if (0f < angle && angle <= LimitHorizonAngle)
            {
                int first = isTop ? Coordinate.Min : Coordinate.Max;
                // Uses corner pairs 0,1 and 2,3, so Min and Max must be the first corner of each
                // edge.
                int y = isTop ? Math.Min(_pixels[first].Y, _pixels[first + 1].Y) : Math.Max(_pixels[first].Y, _pixels[first + 1].Y);
                _pixels[first].Y = y;
                _pixels[first + 1].Y = y;
                // The levelled corners go through SetAllCoordinates, so the saved corners, the
                // grid and the mapping all follow them.
                SetAllCoordinates(_pixels);
                SetTargetRegion(TargetRegion);
                return true;
            }
            return angle == 0f;
        }

        private void SetCoordinateInt(Coordinate cr, int x, int y)
        {
            // Out-of-frame values, or values set before a min field exists, are stored as 0.
            if (0 <= x && x <= _cameraWidth && _minFieldWidth != 0)
            {
                _matrix[(int)cr].X = (cr == Coordinate.Min || cr == Coordinate.Left) ? (int)Math.Floor(x / (float)_minFieldWidth) : (int)Math.Ceiling(x / (float)_minFieldWidth);
                _pixels[(int)cr].X = x;
            }
            else
            {
                _matrix[(int)cr].X = 0;
                _pixels[(int)cr].X = 0;
            }

            if (0 <= y && y <= _cameraHeight && _minFieldHeight != 0)
            {
                _matrix[(int)cr].Y = (cr == Coordinate.Min || cr == Coordinate.Right) ? (int)Math.Floor(y / (float)_minFieldHeight) : (int)Math.Ceiling(y / (float)_minFieldHeight);
                _pixels[(int)cr].Y = y;
            }
            else
            {
                _matrix[(int)cr].Y = 0;
                _pixels[(int)cr].Y = 0;
            }
            // Keeps the serialized Coordinates in step with the pixels.
            Coordinates[(int)cr].X = _pixels[(int)cr].X;
            Coordinates[(int)cr].Y = _pixels[(int)cr].Y;
        }
    }
}

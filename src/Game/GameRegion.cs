using System;
using System.Xml.Serialization;
using System.Drawing;
using Point = System.Drawing.Point;

namespace Game
{
    /// <summary>
    /// Rectangle area of the game screen; when DisableDetection is set, hits inside it are excluded
    /// from detection.
    /// </summary>
    [System.Serializable]
    public class GameRegion
    {
        public bool DisableDetection { get; set; }
        /// <summary>
        /// Inverse view of DisableDetection, so only DisableDetection is stored in XML.
        /// </summary>
        [XmlIgnore] public bool EnableDetection { get => !DisableDetection; set => DisableDetection = !value; }
        public bool IsEmpty => Region.IsEmpty;
        [XmlIgnore] public Point Location { get => Region.Location; set => Region = new Rectangle(value, Region.Size); }
        [XmlIgnore] public Size Size { get => Region.Size; set => Region = new Rectangle(Region.Location, value); }
        public Rectangle Region { get; set; }
        public string RegionSizeToString => Region.Width + " : " + Region.Height;

        public static readonly Color DefaultBorderColor = Color.Blue;
        public static readonly Color DefaultBackColor = Color.LightGray;

        public GameRegion() { }
        
        public GameRegion(Rectangle bounds)
        {
            // Regions built from bounds start active.
            EnableDetection = true;
            Region = bounds;
        }

        public GameRegion(GameRegion region)
        {
            DisableDetection = region.DisableDetection;
            // Copy clamps negative position and size to zero, e.g. (-5,10,-3,20) becomes
            // (0,10,0,20).
            Region = new Rectangle(Math.Max(0, region.Location.X),
                                   Math.Max(0, region.Location.Y),
                                   Math.Max(0, region.Size.Width),
                                   Math.Max(0, region.Size.Height));
        }

        public bool Contains(int x, int y)
        {
            return Region.Contains(x, y);
        }

        public void DefaultInit()
        {
            Region = Rectangle.Empty;
        }
    }
}

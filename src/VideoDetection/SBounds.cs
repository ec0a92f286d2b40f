using Newtonsoft.Json;
using System.Drawing;

namespace VideoDetection
{
    public struct SBounds
	{
		public static readonly SBounds Empty = new SBounds(Rectangle.Empty);

		public int X
		{
			get;
			set;
		}
		public int Y
		{
			get;
			set;
		}
		public int Width
		{
			get;
			set;
		}
		public int Height
		{
			get;
			set;
		}

		public SBounds(int x, int y, int width, int height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}
		public SBounds(Rectangle rect)
		{
			X = rect.Left;
			Y = rect.Top;
			Width = rect.Width;
			Height = rect.Height;
		}
		public void Set(Rectangle rect)
		{
			X = rect.Left;
			Y = rect.Top;
			Width = rect.Width;
			Height = rect.Height;
		}
		/// <summary>
		/// Invalid JSON or a null value gives Rectangle.Empty instead of an exception.
		/// </summary>
		public static Rectangle GetRectangle(string data)
		{
			try
			{
				SBounds bounds = JsonConvert.DeserializeObject<SBounds>(data);
				return new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
			}
            catch { }

			return Rectangle.Empty;
		}
    }
}

/*
 * Draws the selection cursor as four L-shaped brackets, 2 pixels thick and 6 long, in the corners
 * of the cell at Position. Position is a row-major index over the 8-column board; the setter does
 * no range check, so callers keep it within 0 to 63.
 */
namespace GemSwap
{
	using System.Drawing;

	public class ScreenCursor
	{
		const int width = 2;
		const int length = 6;

		private int position;
		private SolidBrush brush;
		private int x,y;

		public int Position
		{
			get {return position;}
			set {position = value;}
		}

		public ScreenCursor()
		{
			// 36 is row 4, column 4.
			Position = 36;
			brush = new SolidBrush(Color.FromArgb(0,0,200));	
		}

		public void Draw(Graphics g)
		{
			x = (Position % 8) * Board.ImageDimension;
			y = (Position / 8) * Board.ImageDimension;
			// fill top left corner
			g.FillRectangle(brush, x, y, width, length);
			// Each horizontal arm starts after the vertical one, so the two never overlap.
			g.FillRectangle(brush, x + width, y, length - width, width);
			//fill top right corner
			g.FillRectangle(brush, x + Board.ImageDimension - width, y, width, length);
			g.FillRectangle(brush, x + Board.ImageDimension - length, y, length - width, width);
			// fill bottom left corner
			g.FillRectangle(brush, x, y + Board.ImageDimension - length, width, length);
			g.FillRectangle(brush, x + width, y + Board.ImageDimension - width, length - width, width);
			// fill bottom right corner
			g.FillRectangle(brush, x + Board.ImageDimension - width,
				y + Board.ImageDimension - length, width, length);
			g.FillRectangle(brush, x + Board.ImageDimension - length,
				y + Board.ImageDimension - width, length - width, width);
		}
	}
}

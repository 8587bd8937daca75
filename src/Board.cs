namespace GemSwap
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Collections;

	public enum StoneColor
	{
		white,
		magenta,
		red,
		green,
		blue,
		yellow,
		orange
	};

	public enum ModifiedStatus
		{NoChange, NeedRepaint, Swap};

	public class Board
	{
		public const int ImageDimension = 20;
		StoneColor[] squares;
		private Bitmap images;
		private Graphics offGraphics;
		private	Bitmap offImage;
		private	Rectangle bounds;
		private	Rectangle imageBounds;
		private	Rectangle swapBounds;
		private	Rectangle swapImageBounds;
		private	Random random;
		private ArrayList possibleMoves;
		private int selected;
		private Rectangle invalidRect;
		private Color backColor;
		private SolidBrush backBrush;
		private ImageAttributes imgAttr;
		private int[][] swapSeries;

		public Bitmap OffImage
		{
			get {return offImage;}
		}

		public ArrayList PossibleMoves
		{
			get {return possibleMoves;}
		}

		public int Selected
		{
			get {return selected;}
		}

		public StoneColor[] Squares
		{
			get {return squares;}
		}

		public Rectangle InvalidRect
		{
			get {return invalidRect;}
			set {invalidRect = value;}
		}

		public Board()
		{
			squares = new StoneColor[64];
			images = new Bitmap(System.Reflection.Assembly.GetExecutingAssembly().
				GetManifestResourceStream("GemSwap.Stones.png"));
			offImage = new Bitmap(ImageDimension*8, ImageDimension*8);
			offGraphics = Graphics.FromImage(offImage);
			bounds = imageBounds = swapBounds = swapImageBounds = 
				new Rectangle(0, 0, ImageDimension, ImageDimension);
			random = new Random();
			possibleMoves = new ArrayList();
			selected = -1;
			// The strip's corner is background; keying it out lets two swapping stones overlap.
			backColor = images.GetPixel(0, 0);
			backBrush = new SolidBrush(backColor);
			imgAttr = new ImageAttributes();
			imgAttr.SetColorKey(backColor, backColor);
			// Offsets per swap step: [0] and [1] carry a stone onto its neighbour's cell, [2] and
			// [3] move the two sideways in opposite directions, within the stone's 3-pixel margin.
			swapSeries = new int[][] {
				new int[] {0, 3, 7, 10, 13, 17, 20},
				new int[] {0, -3, -7, -10, -13, -17, -20},
				new int[] {0, 1, 2, 3, 2, 1, 0},
				new int[] {0, -1, -2, -3, -2, -1, 0}};
		}

		/// <summary>
		/// Starts a new game.
		/// </summary>
		public void NewGame()
		{
			selected = -1;
			Init();
			DrawWholeBoard();
			GeneratePossibleMoves();
			// A board with no valid swap is thrown away and dealt again until at least one move
			// exists.
			while (possibleMoves.Count == 0)
			{
				Init();
				DrawWholeBoard();
				GeneratePossibleMoves();
			}
		}

		/// <summary>
		/// Initializes the board. The factors this method takes into account when
		/// initializing the board, is that no stones shall emerge vertically or
		/// horizontally.
		/// </summary>
		public void Init()
		{
			// Cells are filled in index order, so only the two left and two upper neighbours are
			// already set; rerolling a colour that would complete a run of three means a new board
			// never starts with a match.
			for(int pos = 0; pos < 64; pos++)
			{
				squares[pos] = (StoneColor)random.Next(7);
				// Rows 0 and 1 have no two cells above them, so they only check the horizontal
				// run, which keeps pos - 16 from going below zero.
				if (Row(pos) >= 2)
				{
					while ((Col(pos) > 1 
						&& squares[pos] == squares[pos - 1] 
						&& squares[pos] == squares[pos - 2])
						|| squares[pos] == squares[pos - 8] 
						&& squares[pos] == squares[pos - 16])
					{
						squares[pos] = (StoneColor) random.Next(7);
					}
				}
				else
				{
					while (Col(pos) > 1
						&& squares[pos] == squares[pos - 1] 
						&& squares[pos] == squares[pos - 2])
					{
						squares[pos] = (StoneColor) random.Next(7);
					}
				}
			}
		}

		/// <summary>
		/// Generates a tail of random stones.
		/// </summary>
		/// <param name="count">Number of stones.</param>
		/// <returns>An array of the generated stones.</returns>
		public StoneColor[] GenerateTail(int count)
		{
			// A tail holds no colour constraints, so new stones that fall in can form matches that
			// cascade.
			StoneColor [] tail = new StoneColor[count];
			for(int index = 0; index < count; index++)
			{
				tail[index] = (StoneColor)random.Next(7);
			}
			return tail;
		}

		/// <summary>
		/// Paints the whole board on a off-screen surface.
		/// </summary>
		public void DrawWholeBoard()
		{
			for(int pos = 0; pos < 64; pos++)
				DrawStone(pos, selected == pos);
		}

		/// <summary>
		/// Selects a stone, deselects it, or tells that the selected stone and pos make a move.
		/// </summary>
		/// <param name="pos">The position of the chosen stone.</param>
		public ModifiedStatus Select(int pos)
		{
			if (selected == -1)
			{
				selected = pos;
				DrawStone(pos, true);
				invalidRect = bounds;
				return ModifiedStatus.NeedRepaint;
			}
			if (selected == pos)
			{
				Unselect();
				return ModifiedStatus.NeedRepaint;
			}
			return IsValidMove(selected, pos) ? ModifiedStatus.Swap : ModifiedStatus.NoChange;
		}

		public void Unselect()
		{
			DrawStone(selected, false);
			invalidRect = bounds;
			selected = -1;
		}

		/// <summary>
		/// Paints one step of two stones swapping places on the off-screen surface.
		/// </summary>
		public void DrawSwap(int pos1, int pos2, int x1, int y1, int x2, int y2, int step)
		{
			offGraphics.FillRectangle(backBrush, invalidRect);
			DrawSwapStone(pos1, swapSeries[x1][step], swapSeries[y1][step]);
			DrawSwapStone(pos2, swapSeries[x2][step], swapSeries[y2][step]);
		}

		private void DrawSwapStone(int pos, int dx, int dy)
		{
			swapBounds.Location = new Point(ImageDimension*Col(pos) + dx,
				ImageDimension*Row(pos) + dy);
			swapImageBounds.Location = new Point(ImageDimension*(int)squares[pos], 0);
			offGraphics.DrawImage(images, swapBounds, swapImageBounds.X, swapImageBounds.Y,
				ImageDimension, ImageDimension, GraphicsUnit.Pixel, imgAttr);
		}

		/// <summary>
		/// Paints a single stone on the off-screen surface.
		/// </summary>
		/// <param name="pos">The position of the stone to be painted.</param>
		/// <param name="selected">If true, the stone is selected.</param>
		public void DrawStone(int pos, bool selected)
		{
			// The image strip has one 20-pixel column per StoneColor; row 6 of the strip holds the
			// selected look, row 0 the plain stone.
			bounds.Location = new Point(ImageDimension*Col(pos),
				ImageDimension*Row(pos));
			imageBounds.Location = 
				new Point(ImageDimension*(int)squares[pos], 
				(selected)?ImageDimension*6:0);
			offGraphics.DrawImage(images, 
				bounds.X, bounds.Y, imageBounds, GraphicsUnit.Pixel);
		}

		/// <summary>
		/// Paints a falling single stone on the off-screen surface.
		/// </summary>
		/// <param name="pos">The position of the stone to be painted.</param>
		/// <param name="delta">The fallen distance.</param>
		public void DrawFallingStone(int pos, int delta)
		{
			bounds.Location = new Point(ImageDimension*Col(pos),
				ImageDimension*Row(pos)+delta);
			imageBounds.Location = 
				new Point(ImageDimension*(int)squares[pos], 0);
			offGraphics.DrawImage(images, 
				bounds, imageBounds, GraphicsUnit.Pixel);
		}

		/// <summary>
		/// Paints a tail of falling stones on the off-screen surface.
		/// </summary>
		/// <param name="color">The color of the stone.</param>
		/// <param name="col">The column of the stone to be painted.</param>
		/// <param name="index">The index of the stone in the tail.</param>
		/// <param name="delta">The fallen distance.</param>
		public void DrawFallingTail(StoneColor color, int col, int index, 
			int delta)
		{
			bounds.Location = new Point(ImageDimension*col,
				ImageDimension*(-index-1)+delta);
			imageBounds.Location = 
				new Point(ImageDimension*(int)color, 0);
			offGraphics.DrawImage(images, 
				bounds, imageBounds, GraphicsUnit.Pixel);
		}

		/// <summary>
		/// Restores the background of a falling tail.
		/// </summary>
		/// <param name="clearTail">The position and size.</param>
		public void ClearTail(Rectangle clearTail)
		{
			offGraphics.FillRectangle(backBrush, clearTail);
		}


		/// <summary>
		/// Paints a vanishing stone on the off-screen surface.
		/// </summary>
		/// <param name="pos">The position of the stone to be painted.</param>
		/// <param name="step">The current step to be paint.</param>
		public void DrawVanishStone(int pos, int step)
		{
			bounds.Location = new Point(ImageDimension*Col(pos),
				ImageDimension*Row(pos));
			imageBounds.Location = 
				new Point(ImageDimension*(int)squares[pos], 
					ImageDimension*step);
			offGraphics.DrawImage(images, 
				bounds, imageBounds, GraphicsUnit.Pixel);
		}

		/// <summary>
		/// Populates the possibleMoves array with all possible moves.
		/// Each move is an int in the format 
		/// ((from << 6) + (to)), where from and to are positions on the board, indexed
		/// from 0 to 63.
		/// </summary>
		public void GeneratePossibleMoves()
		{
			// Each pair is added in both directions, so IsValidMove accepts the swap whichever
			// cell was chosen first.
			possibleMoves.Clear();
			int row, col;
			for(int pos = 0; pos < 64; pos++)
			{
				row = Row(pos);
				col = Col(pos);
				if (col < 7)
				{
					// try to swap right
					if ((row > 1 && squares[pos  ] == squares[pos - 7] 
						&& squares[pos  ] == squares[pos - 15])
						||
						(row < 6 && squares[pos  ] == squares[pos +  9] 
						&& squares[pos  ] == squares[pos + 17])
						||
						(row > 1 && squares[pos+1] == squares[pos -  8] 
						&& squares[pos+1] == squares[pos - 16])
						||
						(row < 6 && squares[pos+1] == squares[pos +  8] 
						&& squares[pos+1] == squares[pos + 16])
						||
						(col > 1 && squares[pos+1] == squares[pos -  1] 
						&& squares[pos+1] == squares[pos -  2])
						||
						(col < 5 && squares[pos  ] == squares[pos +  2] 
						&& squares[pos  ] == squares[pos +  3])
						||
						(row > 0 && row < 7 
						&& squares[pos  ] == squares[pos -  7] 
						&& squares[pos  ] == squares[pos +  9])
						||
						(row > 0 && row < 7 
						&& squares[pos+1] == squares[pos -  8] 
						&& squares[pos+1] == squares[pos +  8]) )
					{
						// With from at 10 and to at 11, the value is (10 << 6) + 11 = 651; to
						// always fits in the low six bits because positions are below 64.
						possibleMoves.Add((pos << 6) + (pos+1));
						possibleMoves.Add(((pos+1) << 6) + (pos));
					}
				}
				if (row < 7)
				{
					// try to swap down
					if ((col > 1 && squares[pos+8] == squares[pos - 1] 
						&& squares[pos+8] == squares[pos - 2])
						||
						(col < 6 && squares[pos+8] == squares[pos +  1] 
						&& squares[pos+8] == squares[pos +  2])
						||
						(col > 1 && squares[pos  ] == squares[pos +  7] 
						&& squares[pos  ] == squares[pos +  6])
						||
						(col < 6 && squares[pos  ] == squares[pos +  9] 
						&& squares[pos  ] == squares[pos + 10])
						||
						(row > 1 && squares[pos+8] == squares[pos -  8] 
						&& squares[pos+8] == squares[pos - 16])
						||
						(row < 5 && squares[pos  ] == squares[pos + 16] 
						&& squares[pos  ] == squares[pos + 24])
						||
						(col > 0 && col < 7 && squares[pos+8] == squares[pos - 1] 
						&& squares[pos+8] == squares[pos +  1])
						||
						(col > 0 && col < 7 && squares[pos  ] == squares[pos +  7] 
						&& squares[pos  ] == squares[pos +  9]) )
					{
						possibleMoves.Add((pos << 6) + (pos + 8));
						possibleMoves.Add(((pos+8) << 6) + (pos));
					}
				}
			}
		}
		public bool IsValidMove(int from, int to)
		{
			// The move code is built the same way as in GeneratePossibleMoves, so the lookup is a
			// linear scan over every pair.
			int move = (from << 6) + to;
			foreach (int m in PossibleMoves)
			{
				if (m == move)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Positions run 0 to 63 row by row, eight to a row: position 19 is row 2, column 3.
		/// </summary>
		public static int Row(int pos)
			{return pos >> 3;}

		public static int Col(int pos)
			{return pos & 0x7;}
	}
}

namespace GemSwap
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.Collections;
	using System.Threading;

	public class BoardDisplay : Control
	{
		private	MainForm form;
		private ScreenCursor cursor;
		private Board board;
		private bool canReceiveInput;
		private KeyEventHandler cursorHandler;
		private	bool onX;
		private	int step;
		private int pos1, pos2;
		private int x1, y1, x2, y2;
		private int minCol, maxCol, minRow, maxRow;
		private int maxDrop;
		private int tickLast, tickPause, pause = 70;
		private ArrayList vanishList;
		private ArrayList fallingList;
		private int score;
		private int stoneBonus;
		private int groupBonus;

		public Board Board
		{
			get {return board;}
		}

		public bool CanReceiveInput
		{
			get {return canReceiveInput;}
			set {canReceiveInput = value;}
		}

		public int Score
		{
			get {return score;}
			set {score = value;}
		}

		public KeyEventHandler CursorHandler
		{
			get{return cursorHandler;}
		}

		public BoardDisplay(MainForm form)
		{
			this.form = form;
			Size = new Size(Board.ImageDimension*8, Board.ImageDimension*8);
			board = new Board();
			board.NewGame();
			cursor = new ScreenCursor();
			canReceiveInput = true;
			onX = true;
			cursorHandler = new KeyEventHandler(handleCursor);
			vanishList = new ArrayList(20);
			fallingList = new ArrayList(10);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			e.Graphics.DrawImage(board.OffImage, 0 ,0);
			cursor.Draw(e.Graphics);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{}

		// The arrow keys (Left to Down) move focus unless the board takes them as input keys.
		protected override bool IsInputKey(Keys keyData)
		{
			return (keyData >= Keys.Left && keyData <= Keys.Down) || base.IsInputKey(keyData);
		}

		private void handleCursor(object sender, KeyEventArgs e)
		{
			if (!CanReceiveInput)
				return;

			switch(e.KeyData)
			{
				case Keys.D1:
				case Keys.D2:
				case Keys.D3:
				case Keys.D4:
				case Keys.D5:
				case Keys.D6:
				case Keys.D7:
				case Keys.D8:
					// Digit keys set the column and then the row in turn; rows are counted from
					// the bottom, so "1" as a row gives row 7 and "8" gives row 0.
					if (onX)
						cursor.Position = cursor.Position/8*8 + (e.KeyCode - Keys.D1);
					else
						cursor.Position = (Keys.D8 - e.KeyCode)*8 
							+ cursor.Position % 8;
					Refresh();
					onX = !onX;
					break;
				case Keys.Up:
					if (cursor.Position > 7)
					{
						cursor.Position -= 8;
						// The cursor repaints only the old and new cells, a 20 by 40 strip that
						// starts at the upper of the two cells.
						Invalidate(new Rectangle(
							Board.ImageDimension*(cursor.Position%8), 
							Board.ImageDimension*(cursor.Position/8),
							Board.ImageDimension, 2*Board.ImageDimension));
						Update();
						onX = true;
					}
					break;
				case Keys.Down:
					if (cursor.Position < 56)
					{
						cursor.Position += 8;
						Invalidate(new Rectangle(
							Board.ImageDimension*(cursor.Position%8), 
							Board.ImageDimension*(cursor.Position/8-1),
							Board.ImageDimension, 2*Board.ImageDimension));
						Update();
						onX = true;
					}
					break;
				case Keys.Left:
					if (cursor.Position % 8 > 0)
					{
						cursor.Position -= 1;
						Invalidate(new Rectangle(
							Board.ImageDimension*(cursor.Position%8), 
							Board.ImageDimension*(cursor.Position/8),
							2*Board.ImageDimension, Board.ImageDimension));
						Update();
						onX = true;
					}
					break;
				case Keys.Right:
					if (cursor.Position % 8 < 7)
					{
						cursor.Position += 1;
						Invalidate(new Rectangle(
							Board.ImageDimension*((cursor.Position-1)%8), 
							Board.ImageDimension*(cursor.Position/8),
							2*Board.ImageDimension, Board.ImageDimension));
						Update();
						onX = true;
					}
					break;
				case Keys.Enter:
					Select(cursor.Position);
					onX = true;
					break;
			}
		}

		private void Select(int pos)
		{
			switch (board.Select(pos))
			{
				case ModifiedStatus.NeedRepaint:
					Invalidate(board.InvalidRect);
					Update();
					break;
				case ModifiedStatus.Swap:
					// Input stays off through the swap, vanish and fall animations and is turned
					// back on only once the board has moves left.
					canReceiveInput = false;
					// pos1 is always the lower index, which InitSwap and DoSwap rely on when they
					// place the two stones.
					pos1 = Math.Min(board.Selected, pos);
					pos2 = Math.Max(board.Selected, pos);
					board.Unselect();
					Invalidate(board.InvalidRect);
					Update();
					InitSwap();
					break;
			}
		}

		public void Hint()
		{
			if (board.PossibleMoves.Count > 0)
			{
				// The hint always shows the first move found, printed as one-based columns and
				// rows counted from the bottom, and it costs 20 points.
				int move = (int)board.PossibleMoves[0];
				int from = move >> 6;
				int to = move & 0x3F;

				MessageBox.Show
					("{Col:"+(Board.Col(from)+1)+",Row:"+(8-Board.Row(from))+"} to "+
					"{Col:"+(Board.Col(to)+1)+",Row:"+(8-Board.Row(to))+"}", 
					"Hint",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information,
					MessageBoxDefaultButton.Button1);
				score -= 20;
				form.SetStatusBar();
			}
			else
			{
				MessageBox.Show
					("No more moves!",
					"Hint",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information,
					MessageBoxDefaultButton.Button1);
			}
		}

		private void InitSwap()
		{
			if (Board.Row(pos1) == Board.Row(pos2))
			{
				// horisontal swap
				board.InvalidRect = new Rectangle(
					Math.Min(Board.Col(pos1), Board.Col(pos2)) * Board.ImageDimension, 
					Board.Row(pos1) * Board.ImageDimension,
					2*Board.ImageDimension, Board.ImageDimension);
				x1 = 0;
				y1 = 2;
				x2 = 1;
				y2 = 3;
			}
			else
			{
				// vertical swap
				board.InvalidRect = new Rectangle(Board.Col(pos1) * Board.ImageDimension, 
					Math.Min(Board.Row(pos1), Board.Row(pos2)) * Board.ImageDimension,
					Board.ImageDimension, 2*Board.ImageDimension);
				x1 = 3;
				y1 = 0;
				x2 = 2;
				y2 = 1;
			}
			// groupBonus is reset for each swap and is not reset inside InitVanish, so groups
			// found in later cascades of the same swap score more.
			groupBonus = 10;
			DoSwap();
		}

		private void DoSwap()
		{
			StoneColor temp;

			for(step = 0; step < 7; step++)
			{
				tickLast = Environment.TickCount;
				board.DrawSwap(pos1, pos2, x1, y1, x2, y2, step);

				Invalidate(board.InvalidRect);
				Update();
				
				// Each frame waits only for what is left of the pause, so that frames take about
				// 70 ms; tickLast is set at the start of each frame.
				if ((tickPause = tickLast + pause - Environment.TickCount) > 0)
					Thread.Sleep(tickPause);
			}
			
			// The colours are swapped only after the animation, because DrawSwap draws from the
			// squares as they were before the swap.
			temp = board.Squares[pos1];
			board.Squares[pos1] = board.Squares[pos2];
			board.Squares[pos2] = temp;

			board.DrawWholeBoard();
			Invalidate(board.InvalidRect);
			Update();
			InitVanish();
		}

		private bool InitVanish()
		{
			vanishList.Clear();
			// The bounds start inverted so that the first group found sets them; if no group is
			// found they stay inverted and the rectangle is not used, because nothing vanishes.
			minCol = minRow = 7;
			maxCol = maxRow = 0;

			int pos = 0; 
			StoneColor stone;

			while (pos < 64)
			{
				stone = board.Squares[pos];
				if(Board.Col(pos) < 6
					&& stone == board.Squares[pos + 1]
					&& stone == board.Squares[pos + 2])
				{
					// found a group, increase the group bonus
					minCol = Math.Min(minCol, Board.Col(pos));
					minRow = Math.Min(minRow, Board.Row(pos));
					maxRow = Math.Max(maxRow, Board.Row(pos));
					AddToVanish(pos);
					AddToVanish(pos+1);
					// pos moves to the third stone of the run, so the scan then goes on to the
					// following cells, and a run of four or more earns a growing stone bonus
					// rather than being counted twice.
					AddToVanish(pos+=2);
					// The first group of a swap scores 30 points, the next 50; each extra stone in
					// a run scores 20, then 30, and so on.
					score += (groupBonus += 20);
					stoneBonus = 10;
					maxCol = Math.Max(maxCol, Board.Col(pos));
					// The scan stops at column 0, so a run never carries over into the next row.
					while (Board.Col(++pos) > 0 && stone == board.Squares[pos])
					{
						// found a stone that is equal in color, 
						// and is not the start of
						// the array, inclease stonebonus
						AddToVanish(pos);
						score += (stoneBonus += 10);
						maxCol = Math.Max(maxCol, Board.Col(pos));
					}
				}
				else
				{
					++pos;
				}
			}
			// We have found all horizontal groups, do the same with vertical
			pos = 0;
			// The vertical scan goes down each column in turn; once pos passes row 7 it moves to
			// the top of the next column, and after the last column it goes past 70 and the loop
			// ends.
			while (true)
			{
				stone = board.Squares[pos];
				if (Board.Row(pos) < 6
					&& stone == board.Squares[pos + 8]
					&& stone == board.Squares[pos + 16])
				{
					// found a group, increase the group bonus
					minRow = Math.Min(minRow, Board.Row(pos));
					minCol = Math.Min(minCol, Board.Col(pos));
					maxCol = Math.Max(maxCol, Board.Col(pos));
					AddToVanish(pos);
					AddToVanish(pos+8);
					AddToVanish(pos+=16);
					score += (groupBonus += 20);
					stoneBonus = 10;
					maxRow = Math.Max(maxRow, Board.Row(pos));
					while (Board.Row(pos+=8) < 8 && stone == board.Squares[pos])
					{
						// found a stone that is equal in color, 
						// and is not the start of
						// the array, inclease stonebonus
						AddToVanish(pos);
						score += (stoneBonus += 10);
						maxRow = Math.Max(maxRow, Board.Row(pos));
					}
				}
				else
				{
					pos += 8;
				}
	
				if (pos > 70)
					break;
				else if (Board.Row(pos) > 7)
					pos = Board.Col(pos) + 1;
			}

			board.InvalidRect = new Rectangle(
				minCol*Board.ImageDimension, 
				minRow*Board.ImageDimension, 
				(maxCol-minCol+1)*Board.ImageDimension,
				(maxRow-minRow+1)*Board.ImageDimension);

			if (vanishList.Count == 0)
				return false;
			DoVanish();
			return true;
		}

		/// <summary>
		/// Adds a cell to the list of cells to be removed, if it is not
		/// already in the list.
		/// </summary>
		/// <param name="pos">Position in the board.</param>
		private void AddToVanish(int pos)
		{
			if (vanishList.Count == 0)
				vanishList.Add(pos);
			else
			{
				// The list is kept sorted and free of duplicates, so a cell shared by a horizontal
				// and a vertical group is removed once, and the binary searches in InitFalling
				// work.
				int index = vanishList.BinarySearch(0, vanishList.Count, 
					pos, null);

				if (index < 0)
					vanishList.Insert(~index, pos);
			}
		}

		private void DoVanish()
		{
			for(step = 0; step < 6; step++)
			{
				tickLast = Environment.TickCount;
				foreach(int pos in vanishList)
					board.DrawVanishStone(pos, step);

				Invalidate(board.InvalidRect);
				Update();

				if ((tickPause = tickLast + pause - Environment.TickCount) > 0)
					Thread.Sleep(tickPause);
			}
			form.SetStatusBar();
			InitFalling();
		}

		private void InitFalling()
		{
			fallingList.Clear();
			board.InvalidRect = new Rectangle(
				minCol*Board.ImageDimension, 0, 
				(maxCol-minCol+1)*Board.ImageDimension,
				(maxRow+1)*Board.ImageDimension);
			// Each column in the changed area is walked upward from maxRow; every gap of count
			// cells becomes a FallingGroup that moves the stones above it down by count rows.
			int 
				pos = minCol + (maxRow << 3),
				count, startPos, stopPos;
			StoneColor[] tail;

			maxDrop = 0;
			while (Board.Col(pos) <= maxCol)
			{
				while (Board.Row(pos) >= minRow && 
					vanishList.BinarySearch(0, vanishList.Count, pos, null) < 0)
				{
					pos -= 8;
				}
				if (Board.Row(pos) >= minRow)
				{
					count = 0;
					while (Board.Row(pos) >= minRow)
					{
						while (Board.Row(pos) >= minRow && 
							vanishList.BinarySearch(0, vanishList.Count, pos, null)
							> -1)
						{
							pos -= 8;
							count++;
						}
						startPos = pos;
						if (Board.Row(pos) < minRow)
						{
							// When the gap reaches the top of the changed area, new random stones
							// fill it from above the board.
							stopPos = Board.Col(pos+8);
							tail = board.GenerateTail(count);
						}
						else 
						{
							while (Board.Row(pos) >= minRow && 
								vanishList.BinarySearch(0, vanishList.Count, pos, null)
								< 0)
							{
								pos -= 8;
							}
							if (Board.Row(pos) < minRow)
							{
								// we found a start position in the lower part of the
								// board
								stopPos = Board.Col(pos+8);
								tail = board.GenerateTail(count);
							}
							else
							{
								// we found a start position in the middle of the 
								// board
								stopPos = pos+8;
								tail = null;
							}
						}
						fallingList.Add(new FallingGroup(board, count, 
							startPos, stopPos, tail));
						maxDrop = Math.Max(maxDrop, count);
					}
				}
				if (Board.Col(pos) == 7) 
					break;
				pos = Board.Col(pos) + 1 + (maxRow << 3);
			}
			DoFalling();
		}

		private void DoFalling()
		{
			tickLast = Environment.TickCount;
			
			// The fall moves 10 pixels per frame until the longest drop, maxDrop cells of 20
			// pixels each, has been covered.
			for(step = 0; step <= maxDrop*Board.ImageDimension; step += 10)
			{
				foreach(FallingGroup group in fallingList)
					group.Falls(step);
	
				Invalidate(board.InvalidRect);
				Update();

				// tickLast is reset on every frame here, so each frame waits relative to the frame
				// before it.
				if ((tickPause = tickLast + pause - (tickLast = Environment.TickCount)) > 0)
					Thread.Sleep(tickPause);

			}
			foreach(FallingGroup group in fallingList)
				group.Translate();
			Invalidate();
			Update();
			// Newly fallen stones may form groups; InitVanish runs again and goes back through
			// vanish and fall until no group is left, and only that last fall checks for moves.
			if (InitVanish())
				return;
			board.GeneratePossibleMoves();
			if (board.PossibleMoves.Count == 0)
				MessageBox.Show("No more moves!", 
					"Done", MessageBoxButtons.OK, MessageBoxIcon.Information,
					MessageBoxDefaultButton.Button1);
			else
				canReceiveInput = true;
		}
	}
}

/*
 * Animates, then commits, one run of stones in a single column dropping by drop cells.
 * BoardDisplay calls Falls each frame with a growing pixel offset and Translate once afterwards,
 * so squares change only at the end. startPos is the run's lowest cell and stopPos its highest. A
 * tail of new stones enters from above the board; without one, the cells the run leaves are
 * blanked.
 */
namespace GemSwap
{
	using System.Drawing;

	/// <summary>
	/// Represents a group of falling stones.
	/// </summary>
	public class FallingGroup
	{
		private Board board;
		private int drop;
		private int startPos;
		private int stopPos;
		private int delta;
		private bool falling;
		private StoneColor[] tail;
		private Rectangle clearTail;

		public FallingGroup(Board board, int drop, int startPos, int stopPos,
			StoneColor[] tail)
		{
			this.board = board;
			this.drop = drop;
			this.startPos = startPos;
			this.stopPos = stopPos;
			this.tail = tail;
			falling = true;
			clearTail = new Rectangle(Board.ImageDimension*Board.Col(stopPos), 0,
				Board.ImageDimension, Board.ImageDimension);
		}

		/// <summary>
		/// Changes the view of the group fall.
		/// </summary>
		/// <param name="delta">height of the fall.</param>
		public void Falls(int delta)
		{
			if(falling)
			{
				// Clamps at the full drop, e.g. drop 2 and delta 50 give 40, and ends drawing.
				if (delta >= drop*Board.ImageDimension)
				{
					delta = drop*Board.ImageDimension;
					falling = false;
				}
				if (tail != null)
				{
					for(int i = 0; i < tail.Length; i++)
					{
						board.DrawFallingTail(tail[i],
							Board.Col(startPos + 8),
							i, 
							delta);
					}
				}
				else
				{
					clearTail.Y = Board.Row(stopPos)*Board.ImageDimension 
						+this.delta;
					board.ClearTail(clearTail);
				}
				for(int pos = stopPos; pos <= startPos; pos +=8 )
					board.DrawFallingStone(
						pos, 
						delta);
				this.delta = delta;
			}
		}

		/// <summary>
		/// Sets the board square to reflect the fall
		/// </summary>
		public void Translate()
		{
			// Copies bottom-up, so each target is read as a source before being overwritten.
			for(int pos = startPos; pos >= stopPos; pos -=8 )
				board.Squares[pos+(drop << 3)] = board.Squares[pos];
			if (tail != null)
			{
				for(int i = 0; i < tail.Length; i++)
					board.Squares[stopPos 
						+ ((tail.Length-i-1) << 3)] = tail[i];
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GemSwap;
using Xunit;

// Windows Forms under Mono wants one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GemSwap.Tests
{
	public class GameTests : IDisposable
	{
		// Letters in StoneColor order; a board is laid out as eight rows from the top.
		const string Letters = "wmrgbyo";
		// Colour (row + column) % 7: no run and no move anywhere.
		static readonly string[] NoMoves = {"wmrgbyow", "mrgbyowm", "rgbyowmr", "gbyowmrg",
			"byowmrgb", "yowmrgby", "owmrgbyo", "wmrgbyow"};
		// The one move: the r at column 3 of the top row down into the g, making r r r.
		static readonly string[] OneMove = {"wmrgbyow", "rrgbyowm", "rgbyowmr", "gbyowmrg",
			"byowmrgb", "yowmrgby", "owmrgbyo", "wmrgbyow"};

		readonly MainForm form = new MainForm();
		readonly BoardDisplay display;
		readonly Board board;

		public GameTests()
		{
			form.Show();
			display = form.Controls.OfType<BoardDisplay>().Single();
			board = display.Board;
		}

		public void Dispose()
		{
			form.Dispose();
		}

		string Status
		{
			get {return form.Controls.OfType<Label>().Single().Text;}
		}

		string[] Rows()
		{
			return Enumerable.Range(0, 8).Select(row => new string(board.Squares.Skip(row * 8)
				.Take(8).Select(s => Letters[(int)s]).ToArray())).ToArray();
		}

		void LayOut(string[] rows)
		{
			for (int pos = 0; pos < 64; pos++)
				board.Squares[pos] = (StoneColor)Letters.IndexOf(rows[pos / 8][pos % 8]);
			board.DrawWholeBoard();
			board.GeneratePossibleMoves();
		}

		// Hands each key to the board as the message loop does: a key that the board does not
		// take as input may be used up as a dialog key before it reaches KeyDown.
		void Press(params Keys[] keys)
		{
			MethodInfo wndProc = typeof(Control).GetMethod("WndProc",
				BindingFlags.NonPublic | BindingFlags.Instance);
			foreach (Keys key in keys)
			{
				Message m = Message.Create(display.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
				if (display.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed)
					wndProc.Invoke(display, new object[] {m});
			}
		}

		// Where the cursor stands: Enter selects there, a second Enter deselects.
		int Cursor()
		{
			Press(Keys.Enter);
			int pos = board.Selected;
			Press(Keys.Enter);
			return pos;
		}

		// Runs action, closes the message box it shows and returns its text (Mono's field).
		string Answer(Action action)
		{
			string text = null;
			using (Timer timer = new Timer())
			{
				timer.Interval = 50;
				timer.Tick += delegate
				{
					Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
					if (box == null)
						return;
					text = (string)box.GetType().GetField("msgbox_text",
						BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
					box.Close();
				};
				timer.Start();
				action();
			}
			return text;
		}

		void ClickMenu(string name)
		{
			form.Menu.MenuItems.Cast<MenuItem>().Single(item => item.Text == name).PerformClick();
		}

		// Deals colours 0, 1, 2 ... in turn, so the stones that drop in are known; NewGame would
		// deal such boards without end.
		class Sequence : Random
		{
			int next;
			public override int Next(int maxValue) {return next++ % maxValue;}
		}

		void SetRandom(Random random)
		{
			typeof(Board).GetField("random", BindingFlags.NonPublic | BindingFlags.Instance)
				.SetValue(board, random);
		}

		static bool HasRun(StoneColor[] s)
		{
			for (int pos = 0; pos < 64; pos++)
				if (pos % 8 < 6 && s[pos] == s[pos + 1] && s[pos] == s[pos + 2]
					|| pos < 48 && s[pos] == s[pos + 8] && s[pos] == s[pos + 16])
					return true;
			return false;
		}

		int[] CellCentres()
		{
			return Enumerable.Range(0, 64).Select(pos =>
				board.OffImage.GetPixel(pos % 8 * 20 + 10, pos / 8 * 20 + 10).ToArgb()).ToArray();
		}

		[Fact]
		public void FormStartsWithADealtBoardOfStonesAndScoreZero()
		{
			Assert.Equal("Score: 0", Status);
			Assert.NotNull(form.Icon);
			Assert.Equal(new[] {"New", "Hint"},
				form.Menu.MenuItems.Cast<MenuItem>().Select(item => item.Text));
			Assert.False(HasRun(board.Squares));
			Assert.NotEmpty(board.PossibleMoves);
			// Each colour is drawn in a look of its own.
			int[] centres = CellCentres();
			Assert.Equal(board.Squares.Distinct().Count(), centres.Distinct().Count());
			Assert.Equal(board.Squares.Distinct().Count(),
				Enumerable.Range(0, 64).Select(pos => new {s = board.Squares[pos], c = centres[pos]})
					.Distinct().Count());
		}

		[Fact]
		public void NewDealsAFreshBoardAndResetsTheScore()
		{
			LayOut(OneMove);
			Answer(() => ClickMenu("Hint"));
			ClickMenu("New");
			Assert.Equal("Score: 0", Status);
			Assert.NotEqual(OneMove, Rows());
		}

		[Fact]
		public void HintNamesTheMoveForTwentyPointsOrSaysThereIsNone()
		{
			LayOut(OneMove);
			Assert.Equal("{Col:3,Row:8} to {Col:3,Row:7}", Answer(() => ClickMenu("Hint")));
			Assert.Equal("Score: -20", Status);
			LayOut(NoMoves);
			Assert.Equal("No more moves!", Answer(() => ClickMenu("Hint")));
			Assert.Equal("Score: -20", Status);
		}

		[Fact]
		public void DigitAndArrowKeysMoveTheCursorWithinTheBoard()
		{
			// Column 3, then row 5 counted from the bottom.
			Press(Keys.D3, Keys.D5);
			Assert.Equal(26, Cursor());
			Press(Keys.Up, Keys.Left);
			Assert.Equal(17, Cursor());
			Press(Keys.Down, Keys.Right);
			Assert.Equal(26, Cursor());
			Press(Keys.D1, Keys.D8, Keys.Up, Keys.Left);
			Assert.Equal(0, Cursor());
			Press(Keys.D8, Keys.D1, Keys.Down, Keys.Right);
			Assert.Equal(63, Cursor());
		}

		[Fact]
		public void EnterSelectsAndDeselectsAndAnInvalidPickChangesNothing()
		{
			LayOut(NoMoves);
			int[] plain = CellCentres();
			int corner = board.OffImage.GetPixel(80, 80).ToArgb();
			Press(Keys.Enter);
			Assert.Equal(36, board.Selected);
			Assert.NotEqual(corner, board.OffImage.GetPixel(80, 80).ToArgb());
			Press(Keys.Right, Keys.Enter);
			Assert.Equal(36, board.Selected);
			Press(Keys.Left, Keys.Enter);
			Assert.Equal(-1, board.Selected);
			Assert.Equal(corner, board.OffImage.GetPixel(80, 80).ToArgb());
			Assert.Equal(plain, CellCentres());
			Assert.Equal("Score: 0", Status);
		}

		[Fact]
		public void ASwapClearsTheRunScoresItAndLeavesAFullBoard()
		{
			LayOut(OneMove);
			// A board left with no move ends the game with a message box.
			Answer(() => Press(Keys.D3, Keys.D8, Keys.Enter, Keys.Down, Keys.Enter));
			Assert.True(display.Score >= 30);
			Assert.Equal("Score: " + display.Score, Status);
			Assert.False(HasRun(board.Squares));
			// The fall left each stone drawn where Squares has it.
			int[] shown = CellCentres();
			board.DrawWholeBoard();
			Assert.Equal(CellCentres(), shown);
		}

		[Fact]
		public void InitNeverDealsARun()
		{
			for (int i = 0; i < 200; i++)
			{
				board.Init();
				Assert.False(HasRun(board.Squares));
			}
		}

		[Fact]
		public void GeneratePossibleMovesFindsExactlyTheSwapsThatMakeARun()
		{
			for (int i = 0; i < 200; i++)
			{
				board.Init();
				board.GeneratePossibleMoves();
				List<int> expected = new List<int>();
				for (int pos = 0; pos < 64; pos++)
					foreach (int to in new[] {pos % 8 < 7 ? pos + 1 : -1, pos < 56 ? pos + 8 : -1})
					{
						if (to < 0)
							continue;
						StoneColor[] s = (StoneColor[])board.Squares.Clone();
						s[pos] = board.Squares[to];
						s[to] = board.Squares[pos];
						if (HasRun(s))
							expected.AddRange(new[] {(pos << 6) + to, (to << 6) + pos});
					}
				Assert.Equal(expected.OrderBy(m => m), board.PossibleMoves.Cast<int>().OrderBy(m => m));
			}
		}

		[Fact]
		public void ARunOfFourAndASecondGroupScoreMoreAndStonesFallIntoPlace()
		{
			// The m at column 4 of row 4 swaps down: m m m m across row 5 and down column 4.
			LayOut(new[] {"wmrgbyow", "mrgbyowm", "rgbyowmr", "gbymwmrg",
				"bmmwmrgb", "yowmrgby", "owmmgbyo", "wmrgbyow"});
			SetRandom(new Sequence());
			Stopwatch watch = Stopwatch.StartNew();
			Press(Keys.D4, Keys.D5, Keys.Enter, Keys.Down, Keys.Enter);
			// Each of the seven swap frames and six vanish frames shows for 70 ms.
			Assert.True(watch.ElapsedMilliseconds >= 13 * 70);
			// First group 30 and its fourth stone 20, second group 50.
			Assert.Equal(100, display.Score);
			Assert.Equal(new[] {"wwmbyyow", "mmrgbowm", "rrgrywmr", "ggbgomrg",
				"bbybwrgb", "yowyrgby", "owmwgbyo", "wmrgbyow"}, Rows());
		}

		[Fact]
		public void ASwapThatLeavesNoMoveEndsTheGameUntilNew()
		{
			LayOut(OneMove);
			SetRandom(new Sequence());
			Assert.Equal("No more moves!",
				Answer(() => Press(Keys.D3, Keys.D8, Keys.Enter, Keys.Down, Keys.Enter)));
			Press(Keys.Enter);
			Assert.Equal(-1, board.Selected);
			SetRandom(new Random());
			ClickMenu("New");
			Press(Keys.Enter);
			Assert.Equal(10, board.Selected);
		}
	}
}

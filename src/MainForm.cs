/*
 * Builds the game window: a New and Hint menu, the board display, and a score label beneath it.
 * KeyDown from the form, the board and the label all go to the board's cursor handler, so keys
 * work whichever control has focus. BoardDisplay calls SetStatusBar back whenever the score
 * changes, and New resets board, input and score before repainting.
 */
namespace GemSwap
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	public class MainForm : Form
	{
		private	BoardDisplay boardDisplay;
		private Label statusBar;
		private MenuItem newGame;
		private MenuItem hint;

		public MainForm()
		{
            Text = "GemSwap";
            MaximizeBox = false;
			Icon = new Icon(
				System.Reflection.Assembly.GetExecutingAssembly().
					GetManifestResourceStream("GemSwap.GemSwap.ico"));
			FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Menu = new MainMenu();
			Menu.MenuItems.Add(newGame = new MenuItem());
			newGame.Text = "New";
			newGame.Click += new EventHandler(newGame_Click);
			Menu.MenuItems.Add(hint = new MenuItem());
			hint.Text = "Hint";
			hint.Click += new EventHandler(hint_Click);
			Controls.Add(boardDisplay = new BoardDisplay(this));
			Controls.Add(statusBar = new Label());
			this.KeyDown += boardDisplay.CursorHandler;
			boardDisplay.KeyDown += boardDisplay.CursorHandler;
			statusBar.KeyDown += boardDisplay.CursorHandler;
			// Halving the spare client space with >>1 centres the board and label as one block.
			boardDisplay.Location = new Point(
				(ClientSize.Width - boardDisplay.Size.Width) >> 1,
				(ClientSize.Height - 
					(boardDisplay.Size.Height + statusBar.Height)) >> 1);
			statusBar.Location = new Point(
				boardDisplay.Location.X,
				boardDisplay.Location.Y + boardDisplay.Size.Height);
			statusBar.Size = new Size(boardDisplay.Size.Width, 20);
			SetStatusBar();
		}

		private static void Main()
		{
			Application.Run(new MainForm());
		}

		private void newGame_Click(object sender, EventArgs e)
		{
			boardDisplay.Board.NewGame();
			// Input must be re-enabled, since a game with no moves left leaves it off.
			boardDisplay.CanReceiveInput = true;
			boardDisplay.Score = 0;
			SetStatusBar();
			boardDisplay.Refresh();
		}

		private void hint_Click(object sender, EventArgs e)
		{
			boardDisplay.Hint();
		}

		public void SetStatusBar()
		{
			statusBar.Text = "Score: " + boardDisplay.Score;
		}
	}
}

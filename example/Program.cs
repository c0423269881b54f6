/*
 * Runs a single-machine game in a borderless window. The constructor builds three players and
 * their starting units and starts the engine's game. After that, a 40 ms timer calls frame, which
 * ticks the engine once and redraws the human player's view with OpenGL. Mouse input becomes
 * either a selection or commands queued through addToPending, which run at the next tick rather
 * than at once. OpenGL, the font and sound are set up in OnShown, once the window exists, and the
 * timer starts last, so no frame draws before that setup.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Sytavia.CSpaceEngine;
using Sytavia.MathStuff;
using Sytavia.OGL;

namespace Example
{
	/// <summary>
	/// A human player against a computer player. Drag with the left button to select, click with
	/// the right one to give the selected units an order, Escape to quit.
	/// </summary>
	class GameForm : Form
	{
		readonly RTSEngineBase engine = new RTSEngineBase();
		/// <summary>
		/// Kept as a field because frame and the mouse handlers all work through this player.
		/// </summary>
		readonly Player human = new Player( "human", new Vector3D { x = 0.3, y = 0.6, z = 1 }, false, 1 );
		readonly Timer timer = new Timer();
		readonly string fontFile;
		TextureFont font;
		Point dragStart;

		public GameForm( string fontFile )
		{
			this.fontFile = fontFile;
			Text = "Sytavia";
			// The GL drawable is the whole window, so that it has no frame of its own.
			FormBorderStyle = FormBorderStyle.None;
			ClientSize = new Size( 800, 600 );
			StartPosition = FormStartPosition.CenterScreen;

			// The players are added before startGame, which resets every added player and the unit
			// ids, so the units are added only after it.
			Player neutral = new Player( "asteroids", new Vector3D { x = 0.6, y = 0.6, z = 0.6 }, false, -1 );
			Player computer = new Player( "computer", new Vector3D { x = 1, y = 0.3, z = 0.2 }, true, 2 );
			engine.addPlayer( neutral );
			engine.addPlayer( human );
			engine.addPlayer( computer );
			engine.startGame( new NetworkPacket.GameSetupInfo { mapSize = 300, seed1 = 1, seed2 = 2 } );
			// Side -1 gives the human a producer at (-100, -60), a harvester at (-90, -60) and
			// asteroids at x -80, -68 and -56 with y -35; side 1 mirrors all of it for the
			// computer.
			foreach ( int side in new[] { -1, 1 } )
			{
				Player p = side < 0 ? human : computer;
				p.addUnit( new Producer( side * 100, side * 60, p ) );
				p.addUnit( new Harvester( side * 90, side * 60, p ) );
				for ( int i = 0; i < 3; i++ )
					neutral.addUnit( new Asteroid( side * ( 80 - i * 12 ), side * 35, neutral ) );
			}
			human.addUnit( new Fighter( -100, -45, human ) );
			human.addUnit( new Fighter( -95, -45, human ) );

			// A 40 ms interval asks for about 25 ticks a second.
			timer.Interval = 40;
			timer.Tick += ( s, e ) => frame();
		}

		protected override void OnShown( EventArgs e )
		{
			base.OnShown( e );
			if ( Environment.OSVersion.Platform == PlatformID.Unix )
				OpenGL.EnableOpenGLX11( this );
			else
				OpenGL.EnableOpenGL( this );
			// y downward, as TextureFont draws its glyphs.
			OpenGLLibrary.glScalef( 1, -1, 1 );
			font = new TextureFont( fontFile, 24, 1, 0.06f );
			Sound.Init();
			timer.Start();
		}

		// GL draws the whole window: nothing for WinForms to paint.
		protected override void OnPaintBackground( PaintEventArgs e ) { }

		/// <summary>
		/// The engine ticks before drawing, so each picture shows the state after that tick. The
		/// rectangle over the whole view serves as the clear.
		/// </summary>
		void frame()
		{
			engine.tick();
			OpenGLLibrary.glColor4ub( 0, 0, 16, 255 );
			OpenGL.FillRectangle( -1, -1, 1, 1 );
			human.showUnits();
			OpenGLLibrary.glEnable( OpenGLLibrary.GL_TEXTURE_2D );
			OpenGLLibrary.glColor4ub( 255, 255, 255, 255 );
			// showUI gives y upward; negating it undoes the flip from OnShown, so y 0.9 is drawn
			// near the top.
			human.showUI( ( text, x, y, userData ) => font.DrawText( x, -y, text ), null );
			OpenGLLibrary.glDisable( OpenGLLibrary.GL_TEXTURE_2D );
			if ( Environment.OSVersion.Platform == PlatformID.Unix )
				OpenGLLibrary.glXSwapBuffers( OpenGL.dpyhandle, Handle );
			else
				OpenGLLibrary.SwapBuffers( OpenGL.hdc );
		}

		/// <summary>
		/// Maps a pixel to world coordinates, flipping y because pixel rows grow downward. In an
		/// 800 by 600 window, pixel (400, 300) gives (0, 0) and pixel (0, 0) gives (-150, 110).
		/// </summary>
		Vector3D world( Point p )
		{
			return new Vector3D
			{
				x = ( 2.0 * p.X / ClientSize.Width - 1 ) * View.WIDTH,
				y = ( 1 - 2.0 * p.Y / ClientSize.Height ) * View.HEIGHT
			};
		}

		protected override void OnMouseDown( MouseEventArgs e )
		{
			if ( e.Button == MouseButtons.Left )
				dragStart = e.Location;
			if ( e.Button == MouseButtons.Right )
			{
				PlayerBase.IssueCommandStruct? orders = human.issueCommand( world( e.Location ) );
				foreach ( CommandStruct cs in orders.Value.commandStructs )
					engine.addToPending( cs );
			}
		}

		/// <summary>
		/// The rule passed in returns inside alone, whatever selected is.
		/// </summary>
		protected override void OnMouseUp( MouseEventArgs e )
		{
			if ( e.Button == MouseButtons.Left )
				human.selectUnits( world( dragStart ), world( e.Location ), ( inside, selected ) => inside );
		}

		protected override void OnFormClosing( FormClosingEventArgs e )
		{
			// The timer stops before sound closes, so no frame runs after that.
			timer.Stop();
			Sound.Close();
			base.OnFormClosing( e );
		}

		protected override void OnKeyDown( KeyEventArgs e )
		{
			if ( e.KeyCode == Keys.Escape )
				Close();
		}

		[STAThread]
		static void Main( string[] args )
		{
			Application.Run( new GameForm( args.Length > 0 ? args[ 0 ] : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf" ) );
		}
	}
}

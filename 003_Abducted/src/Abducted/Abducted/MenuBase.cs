/*
 * Provides the shared support that menu screens use. LoadContent loads the fonts, sounds and
 * textures once and stores them in fields, so it must run before any drawing or selection helper.
 * The selection helpers turn keyboard, D-pad, thumbstick and on-screen button input into a clamped
 * or wrapping index and play a sound when the index moves. The drawing helpers draw centred or
 * left-aligned text, sliders, underlines, the mouse cursor, full-screen backgrounds and a timed
 * loading screen. A queue of pending game states is filled by PushState and drained one at a time
 * by GetMenu.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using GeometricIntersection;
using BSPLoader;

namespace Abducted
{
	internal class MenuBase
	{
		/// <summary>
		/// Holds pending game states in first-in, first-out order; GetMenu removes one per call,
		/// and ClearState drops them all.
		/// </summary>
		private Queue<AbductedGame.GameStates> queuedGameStates = new Queue<AbductedGame.GameStates>( );

		/// <summary>
		/// The highlighted item is drawn at full size and the others at 0.75. The text helpers lift
		/// an item by half the extra height from this 0.25 difference, so it grows around its line.
		/// </summary>
		public const float SelectedScale = 1.0f;
		public const float UnselectedScale = 0.75f;
		/// <summary>
		/// Aliases of the two scales above, with the same values.
		/// </summary>
		public const float SelectScale = SelectedScale, UnSelectScale = UnselectedScale;

		GraphicsDevice			graphics;

		public SpriteFont		selectFont;
		public SpriteFont		disabledFont;
		public SoundEffect		menuSelectSound;
		public SoundEffect		menuChangeSound;
		public SoundEffect		menuErrorSound;

		/// <summary>
		/// Set in LoadContent from the viewport height.
		/// </summary>
		public float			ScreenTextScale;

		// background image
		Texture2D				background;
		Texture2D				bg2;
		Texture2D				loading;
		Texture2D				title;
		Texture2D 				overlay;
		Texture2D				logo;			

		// cursor
		Texture2D 				cursor;

		Texture2D				underline;

		/// <summary>
		/// Seconds left before the loading image toggles between shown and hidden;
		/// DrawLoadingScreen counts it down and resets it to 2.
		/// </summary>
		float					DrawLoadingTime;

		public static Color TextColor
		{
		  get
		  {
			return new Color( 160, 160, 160, 255 ) ;
		  }
		}

		public static Color SelectColor
		{
		  get
		  {
			return new Color( 255, 255, 255, 255 ) ;
		  }
		}

		public static Color DisableColor
		{
		  get
		  {
			return new Color( 220, 220, 220, 255 ) ;
		  }
		}

		public int LineSpacing
		{
		  get
		  {
			return selectFont.LineSpacing;
		  }
		}

		public Vector2 MeasureString( string text )
		{
		  return selectFont.MeasureString( text );
		}

		/// <summary>
		/// Seconds the logo stays up before the loading screen proper begins; DrawLoadingScreen
		/// counts it down each frame.
		/// </summary>
		public float DrawLogo = 5;
		/// <summary>
		/// Counted down each loading frame once the logo phase is over.
		/// </summary>
		public float Drawbackground = 5;
		/// <summary>
		/// Whether the blinking loading image is drawn this frame.
		/// </summary>
		bool DrawLoading = true;

		public virtual void LoadContent( GraphicsDevice graphics, ContentManager content )
		{
		  disabledFont = content.Load<SpriteFont>( "Graphics/SegoeDisabled" );
		  selectFont = content.Load<SpriteFont>( "Graphics/Segoe" );

		  // Viewport height divided by 720 and capped at 1. A 576-pixel viewport gives 0.8, and
		  // any viewport taller than 720 gives 1.
		  ScreenTextScale = (float)Math.Min( graphics.Viewport.Height / 720.0f, 1.0f );

		  background = content.Load<Texture2D>( "graphics/menubackground" );
		  bg2 = content.Load<Texture2D>( "graphics/bg2" );
		  overlay = content.Load<Texture2D>( "graphics/menuoverlay" );
		  menuSelectSound = content.Load<SoundEffect>( "Sounds/MenuSelect" );
		  menuChangeSound = content.Load<SoundEffect>( "Sounds/MenuChange" );
		  menuErrorSound = content.Load<SoundEffect>( "Sounds/UIError2" );
		  cursor = content.Load<Texture2D>( "graphics/arrow" );
		  loading = content.Load<Texture2D>( "graphics/loading" );
		  title = content.Load<Texture2D>( "graphics/title" );
		  underline = content.Load<Texture2D>( "graphics/underline" );
		  logo = content.Load<Texture2D>( "graphics/photonic logo2" );

		  this.graphics = graphics;
		}

		/// <summary>
		/// Resets every entry to the unselected scale and then enlarges the entry at index. An
		/// index outside the array, such as -1, leaves every entry unselected.
		/// </summary>
		public static void SetScaleArray( float[] scale, int index )
		{
		  int i;
		  for( i = 0; i < scale.Length; i++ )
		  {
			scale[i] = MenuBase.UnselectedScale;
		  }
		  if( ( index >= 0 ) && ( index < scale.Length ) )
		  {
			scale[index] = MenuBase.SelectedScale;
		  }
		}

		/// <summary>
		/// The selected item fades in as transition rises and the others fade out. With transition
		/// 0.3, the selected item gets 0.3 and the others get 0.7.
		/// </summary>
		public float GetAlpha( bool selected, float transition )
		{
		  float alpha;
		  if( selected )
		  {
			alpha = transition;
		  }
		  else
		  {
			alpha = 1.0f - transition;
		  }
		  return alpha;
		}

		/// <summary>
		/// Down (key, D-pad or thumbstick -1) moves the index one step forward and Up (thumbstick
		/// 1) moves it back. Both checks run in the same call, so pressing both in one frame
		/// cancels out. At either end the index stays put and no sound plays. With max 3, pressing
		/// Down from 2 leaves the index at 2.
		/// </summary>
		public int VerticalSelect( int select, int max, int index, PlayerIndex playerIndex,
									AbductedGame.PlayerController controller, GameTime gameTime )
		{
		  int result = Input.Controller.GetVertThumbStick(playerIndex, controller,
										   (float)gameTime.ElapsedGameTime.TotalSeconds);

		  if( Input.Controller.CheckKeyToggle( Keys.Down )
			  || Input.Controller.CheckButtonToggle( Buttons.DPadDown, index, controller )
			  || ( result == -1 ) )
		  {
			select++;
			if( select > ( max - 1 ) )
			{
			  select = max - 1;
			}
			else
			  menuSelectSound.Play( );
		  }
		  if( Input.Controller.CheckKeyToggle( Keys.Up )
			  || Input.Controller.CheckButtonToggle( Buttons.DPadUp, index, controller )
			  || ( result == 1 ) )
		  {
			select = select - 1;
			if( select < 0 )
			{
			  select = 0;
			}
			else
			  menuSelectSound.Play( );
		  }
		  return select;
		}

		/// <summary>
		/// Works like the plain vertical version but skips entries whose enabled flag is false.
		/// With enabled [T,F,F,T] and select 0, Down steps through 1 and 2 to 3 and plays the
		/// sound.
		/// </summary>
		public int VerticalSelect( int select, int max, int index, Boolean[] enabled, PlayerIndex playerIndex,
									AbductedGame.PlayerController controller, GameTime gameTime )
		{
		  bool tempCheck;
		  int testSelect;
		  int result = Input.Controller.GetVertThumbStick(playerIndex, controller,
										   (float)gameTime.ElapsedGameTime.TotalSeconds);

		  if( Input.Controller.CheckKeyToggle( Keys.Down )
			  || Input.Controller.CheckButtonToggle( Buttons.DPadDown, index, controller )
			  || ( result == -1 ) )
		  {
			// tempCheck records whether a usable entry was found; testSelect keeps the starting
			// index so the scan can fall back to it.
			tempCheck = true;
			testSelect = select;
			select++;
			// The scan is bounded by enabled.Length while the fallback is triggered by max. With
			// enabled [T,T,F,F], max 4 and select 1, the scan passes 2 and 3, reaches 4, resets to
			// 1, and then stops because entry 1 is enabled; the result is 1 and no sound plays.
			while( ( select < enabled.Length ) && ( enabled[select] == false ) )
			{
			  select++;
			  if( select > ( max - 1 ) )
			  {
				tempCheck = false;
				select = testSelect;
			  }
			}
			// Clamps a plain step past the end, which can happen when no disabled entries were
			// skipped.
			if( select > ( max - 1 ) )
			{
			  select = max - 1;
			}
			else if( tempCheck )
			  menuSelectSound.Play( );
		  }
		  if( Input.Controller.CheckKeyToggle( Keys.Up )
			  || Input.Controller.CheckButtonToggle( Buttons.DPadUp, index, controller )
			  || ( result == 1 ) )
		  {
			tempCheck = true;
			testSelect = select;
			select--;
			// The scan upward stops at the first enabled entry. Running below 0 restores the
			// starting index, which is enabled, so the loop ends there.
			while( ( select >= 0 ) && ( enabled[select] == false ) )
			{
			  select--;
			  if( select < 0 )
			  {
				tempCheck = false;
				select = testSelect;
			  }
			}
			// Clamps a step below zero and plays the sound only when the move landed on a usable
			// entry.
			if( select < 0 )
			{
			  select = 0;
			}
			else if( tempCheck )
			  menuSelectSound.Play( );
		  }
		  return select;
		}

		/// <summary>
		/// Right (thumbstick 1) increases and Left (thumbstick -1) decreases the index, clamped to
		/// 0..max-1, with a sound only when the index actually changes.
		/// </summary>
		public int HorizontalSelect( int select, int max, int index, PlayerIndex playerIndex,
				AbductedGame.PlayerController controller, GameTime gameTime )
		{
		  int result = Input.Controller.GetHorzThumbStick(playerIndex, controller,
										   (float)gameTime.ElapsedGameTime.TotalSeconds);

		  if( Input.Controller.CheckKeyToggle( Keys.Right )
			  || Input.Controller.CheckButtonToggle( Buttons.DPadRight, index, controller )
			  || ( result == 1 ) )
		  {
			select++;
			if( select > ( max - 1 ) )
			{
			  select = max - 1;
			}
			else
			  menuSelectSound.Play( );
		  }
		  if( Input.Controller.CheckKeyToggle( Keys.Left )
			  || Input.Controller.CheckButtonToggle( Buttons.DPadLeft, index, controller )
			  || ( result == -1 ) )
		  {
			select = select - 1;
			if( select < 0 )
			{
			  select = 0;
			}
			else
			  menuSelectSound.Play( );
		  }
		  return select;
		}

		/// <summary>
		/// Wraps within min..max-1 instead of clamping, and the wrap itself is silent. With min 0
		/// and max 3, Right from 2 gives 0 and Left from 0 gives 2.
		/// </summary>
		public int HorizontalSelect( int select, int min, int max, int index, PlayerIndex playerIndex,
				AbductedGame.PlayerController controller, GameTime gameTime )
		{
		  int result = Input.Controller.GetHorzThumbStick(playerIndex, controller,
										   (float)gameTime.ElapsedGameTime.TotalSeconds);

		  if( Input.Controller.CheckKeyToggle( Keys.Right )
			  || Input.Controller.CheckButtonToggle( Buttons.DPadRight, index, controller )
			  || ( result == 1 ) )
		  {
			select = select + 1;
			if( select >= max )
			{
			  select = min;
			}
			else
			{
			  menuSelectSound.Play( );
			}
		  }
		  if( Input.Controller.CheckKeyToggle( Keys.Left )
			  || Input.Controller.CheckButtonToggle( Buttons.DPadLeft, index, controller )
			  || ( result == -1 ) )
		  {
			select = select - 1;
			if( select < min )
			{
			  select = max - 1;
			}
			else
			{
			  menuSelectSound.Play( );
			}
		  }
		  return select;

		}

		/// <summary>
		/// Also wraps within min..max-1, but plays the sound on every move, wraps included.
		/// Clicking button0 acts as Left and clicking button1 acts as Right.
		/// </summary>
		public int HorizontalSelect( int select, int min, int max, Button button0, Button button1, int index,
			PlayerIndex playerIndex, AbductedGame.PlayerController controller, GameTime gameTime )
		{
		  int result = Input.Controller.GetHorzThumbStick(playerIndex, controller,
										   (float)gameTime.ElapsedGameTime.TotalSeconds);
		  // Both buttons are updated on every call, before the key checks, so their state stays
		  // current even when the keyboard or pad drives the change.
		  Boolean change0 = button0.Update( gameTime, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle );
		  Boolean change1 = button1.Update( gameTime, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle );

		  if( Input.Controller.CheckKeyToggle( Keys.Right ) || change1
			  || Input.Controller.CheckButtonToggle( Buttons.DPadRight, index, controller )
			  || ( result == 1 ) )
		  {
			select = select + 1;
			if( select >= max )
			  select = min;
			
			menuSelectSound.Play( );
		  }
		  if( Input.Controller.CheckKeyToggle( Keys.Left ) || change0
			  || Input.Controller.CheckButtonToggle( Buttons.DPadLeft, index, controller )
			  || ( result == -1 ) )
		  {
			select = select - 1;
			if( select < min )
			  select = max - 1;

			menuSelectSound.Play( );
		  }
		  return select;


		}

		public void PushState( AbductedGame.GameStates gameState )
		{
		  queuedGameStates.Enqueue( gameState );
		}

		public void ClearState()
		{
			queuedGameStates.Clear();
		}

		// to get the next menu after the intro screen
		public AbductedGame.GameStates GetMenu( )
		{
		  // Queued states take priority over the default choice.
		  if( queuedGameStates.Count > 0 )
		  {
			return ( queuedGameStates.Dequeue( ) );
		  }
		  // With nothing queued, the result is MainMenu while GameSettings.LoadedFlag is false and
		  // Paused once it is set.
		  if( !GameSettings.LoadedFlag )
		  {
			return AbductedGame.GameStates.MainMenu;
		  }
		  return AbductedGame.GameStates.Paused;
		}

		// Draws a line under the menu items
		public void DrawLine( SpriteBatch spriteBatch, Rectangle rectangle, float scale, Color color )
		{
		  // The underline texture holds three bands stacked vertically: the top band is the left
		  // end, the middle band is stretched as the body, and the bottom band is the right end. A
		  // line no wider than two texture widths is drawn as two halves, each cut to
		  // rectangle.Width/2. With a 32-pixel texture, a 50-wide rectangle becomes two 25-pixel
		  // pieces.
		  if( rectangle.Width <= ( underline.Width * 2 ) )
		  {
			Rectangle sourceRectangle1 = new Rectangle( 0, 0, rectangle.Width / 2, underline.Height / 3 );
			Rectangle sourceRectangle3 = new Rectangle( 0, ( underline.Height * 2 ) / 3, rectangle.Width / 2, underline.Height / 3 );

			Rectangle destinationRectangle = rectangle;
			destinationRectangle.Height = underline.Height / 3;
			
			destinationRectangle.Width = destinationRectangle.Width / 2;
			spriteBatch.Draw( underline, destinationRectangle, sourceRectangle1, color );

			destinationRectangle.X = destinationRectangle.X + destinationRectangle.Width;
			spriteBatch.Draw( underline, destinationRectangle, sourceRectangle3, color );

		  }
		  else
		  {
			// In the wide case, a 32-pixel texture and a 200-wide rectangle give a 32-pixel left
			// end, a 136-pixel stretched body, and a 32-pixel right end.
			Rectangle sourceRectangle1 = new Rectangle( 0, 0, underline.Width, underline.Height / 3 );

			Rectangle destinationRectangle = rectangle;
			destinationRectangle.Height = underline.Height / 3;
			destinationRectangle.Width = underline.Width;
			spriteBatch.Draw( underline, destinationRectangle, sourceRectangle1, color );
			Rectangle sourceRectangle2 = new Rectangle( 0, underline.Height / 3, underline.Width, underline.Height / 3 );
			destinationRectangle.X = destinationRectangle.X + destinationRectangle.Width;
			destinationRectangle.Width = rectangle.Width - 2 * underline.Width;
			spriteBatch.Draw( underline, destinationRectangle, sourceRectangle2, color );
			Rectangle sourceRectangle3 = new Rectangle( 0, ( underline.Height * 2 ) / 3, underline.Width, underline.Height / 3 );
			destinationRectangle.X = destinationRectangle.X + destinationRectangle.Width;
			destinationRectangle.Width = underline.Width;
			spriteBatch.Draw( underline, destinationRectangle, sourceRectangle3, color );
		  }
		  // Also draws the mouse cursor, at the same offset that DrawMouseCursor uses.
		  spriteBatch.Draw( cursor, new Vector2( Input.Controller.MouseLocation.X - 24, Input.Controller.MouseLocation.Y - 14 ), Color.White);
		}

		public void DrawMouseCursor(SpriteBatch spriteBatch)
		{
			spriteBatch.Draw( cursor, new Vector2( Input.Controller.MouseLocation.X - 24, Input.Controller.MouseLocation.Y - 14 ), Color.White );
		}

		/// <summary>
		/// Calls Begin and End on spriteBatch itself, so it must not be called inside another
		/// Begin/End pair. For the first DrawLogo seconds it shows only the logo. After that it
		/// draws the titled background, a loading image that blinks every 2 seconds, the current
		/// loading stage, and an achievement message or a hint.
		/// </summary>
		public void DrawLoadingScreen(GameTime gameTime, GraphicsDevice graphics, SpriteBatch spriteBatch, float fontScale, string stage, string[] Message, GameMgr gameMgr)
		{
		  graphics.Clear( Color.Azure );
		  graphics.SetRenderTarget( null );

		  // Counts the logo timer down by the frame's elapsed time.
		  DrawLogo -= (float)gameTime.ElapsedGameTime.TotalSeconds;
		  if(DrawLogo > 0)
		  {
			spriteBatch.Begin( );
			DrawBackgroundImage(spriteBatch, 1 , logo);
			// While the logo shows, the blink state is held at visible with a full 2 seconds, so
			// the loading image starts visible once the logo phase ends.
			DrawLoading = true;
			DrawLoadingTime = 2;
			spriteBatch.End( );
			return;
		  }

		  Drawbackground -= (float)gameTime.ElapsedGameTime.TotalSeconds;

		  spriteBatch.Begin();
		  DrawBackground(spriteBatch, 1, true, fontScale);

		  DrawLoadingTime -= (float)gameTime.ElapsedGameTime.TotalSeconds;

		  if (DrawLoadingTime < 0)
		  {
			DrawLoading = !DrawLoading;
			DrawLoadingTime = 2;
		  }
		  // Centres the scaled loading image on the screen. A 400x100 image at fontScale 0.5 on a
		  // 1280x720 screen sits at (540, 335) with size 200x50.
		  Vector2 loc = new Vector2( ( GameSettings.ScreenRect.Width - (int)( loading.Width * fontScale ) ) / 2,
														 ( GameSettings.ScreenRect.Height - (int)( loading.Height * fontScale ) ) / 2 );
		  Rectangle rect = new Rectangle(
		  					(int)( loc.X ), (int)( loc.Y ), (int)(loading.Width * fontScale ), (int)(loading.Height * fontScale) );

		  if(DrawLoading)
			spriteBatch.Draw( loading, rect, Color.White );

		  Vector2 position;
		  // The BSP reader's stage text wins over the stage argument. The two positions differ:
		  // the first subtracts LineSpacing unscaled, while the second multiplies it by fontScale.
		  if( !( String.IsNullOrEmpty( BSPReader.LoadingStage ) ) )
		  {
			position = new Vector2( 20, ( GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height - LineSpacing ) );
			DrawMenuItem(spriteBatch, BSPReader.LoadingStage, position, true, fontScale*0.5f, Color.White, Color.White);
		  }
		  else if(!(String.IsNullOrEmpty(stage)))
		  {
			position = new Vector2(20,GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height - LineSpacing * fontScale);
			DrawMenuItem(spriteBatch, stage, position, true, fontScale*0.5f, Color.White, Color.White);
		  }

		  // A hint is drawn only when DrawAchievementMessage returns false.
		  if( !gameMgr.DrawAchievementMessage( this, spriteBatch, gameTime, fontScale ) )
			gameMgr.DrawHint( this, spriteBatch, gameTime, fontScale );

		  spriteBatch.End( );
		}

		// did the transition, return the rendered height
		public int DrawBackground( SpriteBatch spriteBatch, float transition, Boolean addTitle, float scale )
		{
		  DrawBackgroundImage( spriteBatch, transition, background );
		  
		  // add title
		  if(addTitle)
			DrawTitle( spriteBatch, transition, scale );

		  // Returns 320 scaled by screen height over the menu background's height. A 720-high
		  // screen and a 1080-high background give 213.
		  return (int)( 320f * GameSettings.ScreenRect.Height / background.Height );
		}

		public void DrawTitle(SpriteBatch spriteBatch, float transition, float scale)
		{
		  Rectangle location;
		  location = new Rectangle( );
		  location.X = ( GameSettings.ScreenRect.Width - (int)( title.Width * scale ) ) / 2;
		  location.Y = (int)GameSettings.TitleSafeArea.Y;
		  location.Width = (int)( title.Width * scale );
		  location.Height = (int)( title.Height * scale );
		  // The whole colour is multiplied by transition, so the title fades as transition goes to
		  // 0.
		  spriteBatch.Draw( title, location, Color.White * transition );
		}

		// did the transition, return the rendered height
		public int DrawBg2( SpriteBatch spriteBatch, float transition )
		{
		  DrawBackgroundImage( spriteBatch, transition, bg2 );
		  // The returned height is based on the main background texture, not on bg2.
		  return (int)( 320f * GameSettings.ScreenRect.Height / background.Height );
		}

		public int DrawBackgroundOverlay( SpriteBatch spriteBatch, float transition  )
		{
		  DrawBackgroundImage( spriteBatch, transition, overlay );
		  // Same returned height as DrawBackground, based on the main background.
		  return (int)( 320f * GameSettings.ScreenRect.Height / this.background.Height );
		}

		public int DrawBackgroundImage( SpriteBatch spriteBatch, float transition, Texture2D image )
		{
		  Color alpha = Color.White;
		  // Only the alpha byte follows transition; RGB stays at 255. A transition of 0.5 gives
		  // alpha 127.
		  alpha.A = (byte)( 255 * transition );

		  // This is the lowest value that can be used to
		  // draw the background so that the entire background is filling the screen.
		  // The issue is that if we just clip the background with the viewport,
		  // it will be centered at item 0 (the middle item). We need to clip out part
		  // of the image, too. So, this must be scaled back up to the destination
		  // rectangle after getting the source rectangle. The values below are all
		  // in relation to the image's size, not the viewport.
		  var backgroundMinScale = (float)GameSettings.ScreenRect.Height / (float)image.Height;
		  // this will be the height of the image graphic we need to use, relative to the image itself.
		  var destinationHeight = backgroundMinScale * image.Height;
		  // this will be the width of the image graphic we need to use, relative to the image itself.
		  var destinationWidth = backgroundMinScale * image.Width;

		  var destinationRectangle = new Rectangle( (int)( ( GameSettings.ScreenRect.Width - destinationWidth ) / 2 ),
													(int)( ( GameSettings.ScreenRect.Height - destinationHeight ) / 2 ),
													(int)destinationWidth, (int)destinationHeight );

		  // The destination may be off by a few pixels due to rounding.
		  // Ensure ample coverage by clipping the content.
		  // This is measured inward from the sides of the destination, hence negative.
		  var sourceX = (int)( ( destinationWidth - GameSettings.ScreenRect.Width ) / 2 );
		  // Example: a 1024x768 image on a 1280x720 screen gives a scale of 0.9375 and a width of
		  // 960, so sourceX is (960-1280)/2 = -160 and sourceY is 0.
		  var sourceY = (int)( ( destinationHeight - GameSettings.ScreenRect.Height ) / 2 );
		  // The background image so be scaled up from the above source values.
		  // For the image, however, do not go beyond the destination width.
		  var sourceWidth = (int)( GameSettings.ScreenRect.Width / backgroundMinScale );
		  if( sourceWidth > image.Width )
		  {
			sourceWidth = image.Width;
		  }
		  var sourceHeight = image.Height;

		  var backgroundHack = new Rectangle( sourceX, sourceY, sourceWidth, sourceHeight );

		  // Stretches the chosen source area over the whole ScreenRect with the faded colour.
		  spriteBatch.Draw( image, GameSettings.ScreenRect, backgroundHack, alpha );
		  // Like the other background helpers, returns a height based on the main background
		  // texture, whichever image was drawn.
		  return (int)( 320f * GameSettings.ScreenRect.Height / background.Height );
		}

		/// <summary>
		/// Matches the signature of the text-drawing methods here, so a caller can choose a drawing
		/// style per item.
		/// </summary>
		public delegate void MenuItemDelegate( SpriteBatch spriteBatch, string str, Vector2 loc, bool selected, float scale, float selScale, Color selAlpha, Color basAlpha );

		// Draw menu item
		public void DrawDisabledMenuItem( SpriteBatch spriteBatch, string str, Vector2 loc,
						  bool selected, float scale, float selScale, Color selAlpha, Color basAlpha )
		{

		  // Centres the item horizontally with the combined scale and measures it with selectFont
		  // while drawing with disabledFont. The raise is text height × (selScale-0.75) × scale/2.
		  // A 40-high string with selScale 1 and scale 1 moves up 5 pixels.
		  scale *= selScale;
		  loc.X = GameSettings.ScreenRect.Width / 2 - ( selectFont.MeasureString( str ).X * scale ) / 2.0f;
		  loc.Y -= (float)( selectFont.MeasureString( str ).Y * ( selScale - MenuBase.UnselectedScale ) ) * ( scale / 2 );
		  spriteBatch.DrawString( disabledFont, str, loc, basAlpha,
									0, Vector2.Zero, scale, SpriteEffects.None, 0 );
		}
		/// <summary>
		/// Keeps the caller's X for left alignment and applies the same vertical raise as
		/// DrawMenuItem.
		/// </summary>
		public void DrawMenuItemLeft( SpriteBatch spriteBatch, string str, Vector2 loc,
						  bool selected, float scale, float selScale, Color selAlpha, Color basAlpha )
		{
		  scale *= selScale;
		  loc.Y -= (float)( selectFont.MeasureString( str ).Y * ( selScale - MenuBase.UnselectedScale ) ) * ( scale / 2 );
		  if( selected )
			spriteBatch.DrawString( selectFont, str, loc, selAlpha,
						  0, Vector2.Zero, scale, SpriteEffects.None, 0 );
		  else
			spriteBatch.DrawString( selectFont, str, loc, basAlpha,
						  0, Vector2.Zero, scale, SpriteEffects.None, 0 );

		}

		/// <summary>
		/// Left-aligned version of the disabled style; it always uses basAlpha and disabledFont.
		/// </summary>
		public void DrawDisabledMenuItemLeft( SpriteBatch spriteBatch, string str, Vector2 loc,
			  bool selected, float scale, float selScale, Color selAlpha, Color basAlpha )
		{
		  scale *= selScale;
		  loc.Y -= (float)( selectFont.MeasureString( str ).Y * ( selScale - MenuBase.UnselectedScale ) ) * ( scale / 2 );
		  spriteBatch.DrawString( disabledFont, str, loc, basAlpha,
						  0, Vector2.Zero, scale, SpriteEffects.None, 0 );
		}

		/// <summary>
		/// Finds the widest line at fontScale and shrinks the scale so that line fits the
		/// title-safe width. A 1200-wide line against a 1000-wide safe area turns scale 1 into
		/// 0.833. An empty array returns fontScale unchanged.
		/// </summary>
		public float CheckTextWidth(string[] Message, float fontScale )
		{
		  float length = 0;

		  for( int i = 0; i < Message.Length; i++ )
		  {

			if(i == 0)
			  length = MeasureString( Message[i])  .X* fontScale;
			else length = Math.Max( length, MeasureString( Message[i]) .X* fontScale);

		  }

		  if( length > GameSettings.TitleSafeArea.Width)
		  {
			fontScale *= GameSettings.TitleSafeArea.Width/length;
		  }

		  return fontScale;
		}

		// Draw menu item
		public void DrawMenuItem( SpriteBatch spriteBatch, string str, Vector2 loc,
						  bool selected, float scale, float selScale, Color selAlpha, Color basAlpha )
		{
		  // Text is centred on the screen width after scaling, so the caller's X is ignored. The
		  // selected and unselected cases differ only in which colour is passed.
		  scale *= selScale;
		  loc.X = GameSettings.ScreenRect.Width / 2 - ( selectFont.MeasureString( str ).X * scale )/2.0f;
		  loc.Y -= (float)( selectFont.MeasureString( str ).Y * ( selScale - MenuBase.UnselectedScale ) ) * ( scale / 2 );
		  if( selected )
			spriteBatch.DrawString( selectFont, str, loc, selAlpha,
						  0, Vector2.Zero, scale, SpriteEffects.None, 0 );
		  else
			spriteBatch.DrawString( selectFont, str, loc, basAlpha,
						  0, Vector2.Zero, scale, SpriteEffects.None, 0 );
		}

		/// <summary>
		/// Lays out label, left button, value and right button in a row centred on the screen. It
		/// returns the rectangle from the row's left edge to its end, with the height of the scaled
		/// label.
		/// </summary>
		public Rectangle DrawSlider( SpriteBatch spriteBatch, string str1, string str2, int maxChar, Vector2 loc,
						  bool selected, float scale, float selScale, Color selAlpha, Color basAlpha, Button button1, Button button2 )
		{
		  Rectangle rect;
		  rect = new Rectangle( );
		  scale *= selScale;

		  Vector2 measureString1 = MeasureString( str1 );
		  // Reserves room for maxChar digit widths, so the row stays in place as the value text
		  // changes.
		  Vector2 measureString2 = MeasureString( "0" ) * maxChar;
		  Vector2 measureString3 = MeasureString( str2 );
		  loc.X = GameSettings.ScreenRect.Width / 2 - ( measureString1.X + measureString2.X + 130 ) * scale / 2;

		  rect.X = (int)loc.X;
		  rect.Y = (int)loc.Y;
		  rect.Height = (int)( measureString1.Y * scale );

	
		  // scale already includes selScale, so 1 is passed to avoid multiplying by it twice.
		  DrawMenuItemLeft(spriteBatch, str1, loc, selected, scale, 1, selAlpha, basAlpha);
		  loc.X += ( measureString1.X + 10 ) * scale;
		  // Buttons are positioned every frame but drawn only while the row is selected.
		  button1.SetPosition( loc + new Vector2 ( 0, -2 ) * scale );
		  if( selected )
			button1.Draw( null, spriteBatch, scale * .7f );

		  loc.X += 60 * scale;

		  // This offset, which is not scaled, centres the value text within the reserved digit
		  // field.
		  int startPos = (int)( measureString2.X - measureString3.X ) / 2;
		  DrawMenuItemLeft( spriteBatch, str2, loc+ new Vector2(startPos,0), selected, scale, 1, selAlpha, basAlpha );
		  loc.X += measureString2.X * scale;
		  button2.SetPosition( loc + new Vector2 ( 15, -2 ) * scale );
		  if( selected )
			 button2.Draw( null, spriteBatch, scale * .7f );

		  loc.X += 80 * scale;
		  rect.Width = (int)loc.X - rect.X;
		  return rect;

		}
		// Draw menu item and returns the rectangle of the item.
		public Rectangle DrawMenuItemRect( SpriteBatch spriteBatch, string str, Vector2 loc,
						  bool selected, float scale, float selScale, Color selAlpha, Color basAlpha )
		{
		  // The rectangle is measured from scale alone, without selScale, at the caller's loc.Y
		  // before the selected-item raise. It can therefore differ from the drawn text when
		  // selScale is not 1.
		  Rectangle rect;

		  DrawMenuItem( spriteBatch, str, loc, selected, scale, selScale, selAlpha, basAlpha );

		  rect = new Rectangle( );

		  Vector2 measureString = MeasureString( str );
		  loc.X = GameSettings.ScreenRect.Width / 2 - measureString.X * scale / 2;

		  rect.X = (int)loc.X;
		  rect.Y = (int)loc.Y;
		  rect.Width = (int)( measureString.X * scale );
		  rect.Height = (int)( measureString.Y * scale );

		  return rect;
		}

		// Draw menu item
		public void DrawMenuItem( SpriteBatch spriteBatch, string str, Vector2 loc,
								  bool selected, float scale, Color selAlpha, Color basAlpha )
		{
		  // Passes a selScale of 1, so the text is drawn at exactly scale.
		  DrawMenuItem( spriteBatch, str, loc, selected, scale, 1, selAlpha, basAlpha );
		}
	}
}

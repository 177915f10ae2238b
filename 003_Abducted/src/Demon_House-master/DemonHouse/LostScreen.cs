/*
 * Shows the end-of-game screen after the players run out of lives or when the demo is complete,
 * with each player's stats and the choices for leaving it. LoadContent must run before Update or
 * Draw, because both use the buttons it creates. Update reads keyboard, mouse and pad toggles and
 * returns the next game state, or the state it was given when nothing is chosen. Draw centres a
 * title and calls PrintStats once or twice, passing the Y each call returns into the next call. It
 * then draws clickable buttons when the first player uses the keyboard, or text prompts for a pad
 * player.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Abducted
{
    /// <summary>
    /// Holds no game data of its own; every stat comes from the PlayerModel and EnemyArenaManager
    /// passed to Draw.
    /// </summary>
    class LostScreen : BaseScreen
    {
        // The multiplier applied to all the fonts.
        private const float scale = 0.8f;

        /// <summary>
        /// Grows by twice the elapsed seconds on each Update and is clamped at 1, so from 0 it
        /// reaches 1 after about half a second.
        /// </summary>
        private float fade;

        /// <summary>
        /// Created only when GameSettings.HasLeaderboard is true, so otherwise it stays null;
        /// Update and Draw touch it only behind that check plus DifficultySelect &gt; 0.
        /// </summary>
        private Button button1;
        /// <summary>
        /// Returns to the main menu; Update combines its result with the Enter key.
        /// </summary>
        private Button button2;
        /// <summary>
        /// Loads the last checkpoint; Update acts on it, together with Escape, only while the state
        /// is Lost.
        /// </summary>
        private Button button3;

        /// <summary>
        /// Gives the buttons only their labels; Draw sets their positions on every frame through
        /// SetPosition.
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            if (GameSettings.HasLeaderboard)
            {
                button1 = new Button("Post Score to Leaderboard");
            }
            button2 = new Button("Return to Main Menu");
            button3 = new Button("Load Checkpoint");
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Checks input in a fixed priority. Return to menu (Enter, the second button, or Back on
        /// any enabled pad) comes before loading a checkpoint (Escape or the third button), which
        /// comes before restart (Start on a pad). The first match plays the menu sound and returns
        /// at once, so the later checks are skipped for that frame.
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, PlayerModel[] players, MenuBase MenuBase, AbductedGame.GameStates gameState, AbductedGame game)
        {
            fade += (float)gameTime.ElapsedGameTime.TotalSeconds * 2;
            if (fade > 1)
            {
                fade = 1;
            }
            if (GameSettings.HasLeaderboard && GameSettings.DifficultySelect > 0)
            {
                // Passes players[0].ScoreValid where the other buttons pass true, so this button
                // follows whether the first player's score is valid.
                button1.Update(gameTime, MenuBase, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle, MenuBase.ScreenTextScale, players[0].ScoreValid, false);
            }
            // Both buttons are updated here, before any early return below, so neither is skipped
            // on a frame where another input wins.
            bool returnPressed = button2.Update(gameTime, MenuBase, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle, MenuBase.ScreenTextScale, true, false);
            bool loadPressed = button3.Update(gameTime, MenuBase, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle, MenuBase.ScreenTextScale, true, false);
            if (Input.Controller.CheckKeyToggle(Keys.Enter) || returnPressed)
            {
                MenuBase.menuChangeSound.Play();
                return AbductedGame.GameStates.MainMenu;
            }
            // Walks all four slots, but only enabled players count, each read through its own
            // controller setting; slot 0 is tested first.
            for (int playerIndex = 0; playerIndex < 4; playerIndex++)
            {
                if (AbductedGame.playerInfo[playerIndex].playerEnabled && Input.Controller.CheckButtonToggle(Buttons.Back, playerIndex, AbductedGame.playerInfo[playerIndex].playerController))
                {
                    MenuBase.menuChangeSound.Play();
                    return AbductedGame.GameStates.MainMenu;
                }
            }
            // Loading and restarting are offered only after a loss; on the demo-complete screen
            // these inputs are ignored and the state comes back unchanged.
            if (gameState == AbductedGame.GameStates.Lost)
            {
                if (Input.Controller.CheckKeyToggle(Keys.Escape) || loadPressed)
                {
                    MenuBase.menuChangeSound.Play();
                    return AbductedGame.GameStates.LoadCheckPoint;
                }
                for (int playerIndex = 0; playerIndex < 4; playerIndex++)
                {
                    if (AbductedGame.playerInfo[playerIndex].playerEnabled && Input.Controller.CheckButtonToggle(Buttons.Start, playerIndex, AbductedGame.playerInfo[playerIndex].playerController))
                    {
                        MenuBase.menuChangeSound.Play();
                        // Start on a pad returns Restart, while Escape or the load button returns
                        // LoadCheckPoint, so pad and keyboard lead to different states.
                        return AbductedGame.GameStates.Restart;
                    }
                }
            }
            return gameState;
        }

        /// <summary>
        /// Draws five stat lines for one player, starting one line below loc, and returns the Y
        /// just past the block so a second block can stack under it. The first step uses the full
        /// LineSpacing; the later steps use LineSpacing * fontScale * 0.75, and the tail adds
        /// LineSpacing * fontScale * 0.5. Example: with LineSpacing 40 and fontScale 1, a loc.Y of
        /// 100 goes to 140, 170, 200, 230 and 260, and 280 is returned.
        /// </summary>
        public float PrintStats(Vector2 loc, Color color, PlayerModel player, EnemyArenaManager manager, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale)
        {
            string menuText;

            menuText = "Score: " + player.Score;
            loc.Y = loc.Y + MenuBase.LineSpacing;
            MenuBase.DrawMenuItem(spriteBatch, menuText, loc, false, fontScale, 0.75f, color, color);
            // A waveNumber of 0 is shown as None rather than as a number.
            if (manager.waveNumber > 0)
            {
                menuText = "Waves completed: " + (manager.waveNumber).ToString();
            }
            else
            {
                menuText = "Waves completed: None"; 
            }
            loc.Y = loc.Y + MenuBase.LineSpacing * fontScale*0.75f;
            MenuBase.DrawMenuItem(spriteBatch, menuText, loc, false, fontScale, 0.75f, color, color);
            menuText = "Number of kills " + player.Stats.kills;
            loc.Y = loc.Y + MenuBase.LineSpacing * fontScale * 0.75f;
            MenuBase.DrawMenuItem(spriteBatch, menuText, loc, false, fontScale, 0.75f, color, color);
            menuText = "Number of Deaths " + player.Stats.deaths;
            loc.Y = loc.Y + MenuBase.LineSpacing * fontScale * 0.75f;
            MenuBase.DrawMenuItem(spriteBatch, menuText, loc, false, fontScale, 0.75f, color, color);

            string weapon;
            int kills;

            // Picks the weapon with the most kills. Because each comparison is strict, a tie keeps
            // the earlier weapon in the order Handgun, Eradicator, Blaster, Crossbow, Grenade, and
            // all-zero stats give Handgun with 0.
            weapon = "Handgun";
            kills = player.Stats.pistolKills;
            if (player.Stats.zapperKills > kills)
            {
                kills = player.Stats.zapperKills;
                weapon = "Eradicator";
            }
            if (player.Stats.shotgunKills > kills)
            {
                kills = player.Stats.shotgunKills;
                weapon = "Blaster";
            }
            if (player.Stats.crossbowKills > kills)
            {
                kills = player.Stats.crossbowKills;
                weapon = "Crossbow";
            }
            if (player.Stats.grenadeKills > kills)
            {
                kills = player.Stats.grenadeKills;
                weapon = "Grenade";
            }
            menuText = "Favorite Weapon: " + weapon + ", Kills: " + kills;
            loc.Y = loc.Y + MenuBase.LineSpacing * fontScale * 0.75f;
            MenuBase.DrawMenuItem(spriteBatch, menuText, loc, false, fontScale, 0.75f, color, color);
            loc.Y = loc.Y + MenuBase.LineSpacing * fontScale*0.5f;
            return loc.Y;
        }

        /// <summary>
        /// Draws the title, the stats and the exit choices inside one Begin/End pair. Every colour
        /// is multiplied by transition, so the whole screen fades with the menu transition.
        /// </summary>
        public void Draw(GameTime gameTime, PlayerModel[] players, EnemyArenaManager manager, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale, AbductedGame.GameStates gameState)
        {
            if (transition < 0)
            {
                Reset();
            }
            string menuText;
            Vector2 loc;
            Color color = MenuBase.SelectColor * transition;
            Rectangle safeArea = GameSettings.TitleSafeArea;
            // The cast drops the fraction, so the rows below are offset by whole pixels.
            float lineSpacing2 = (int)(MenuBase.LineSpacing * fontScale * 0.75f);

            loc = Vector2.Zero;
            spriteBatch.Begin();
            if (gameState == AbductedGame.GameStates.Lost)
            {
                menuText = "You Ran Out of Lives!";
            }
            else
            {
                menuText = "Demo Complete!";
            }
            // Centred on the full screen width, not on the safe area.
            loc.X = GameSettings.ScreenRect.Width / 2 - (int)(MenuBase.MeasureString(menuText).X / 2);
            loc.Y = safeArea.Y;
            MenuBase.DrawMenuItem(spriteBatch, menuText, loc, false, fontScale, 0.75f, color, color);
            // When PlayerCount > 0 and the second player slot is enabled, both stat blocks shrink
            // by the 0.8 scale.
            float localScale = fontScale;
            if(GameSettings.PlayerCount>0 && AbductedGame.playerInfo[1].playerEnabled)
            {
                localScale *= scale;
            }
            loc.Y = PrintStats(loc, color, players[0], manager, spriteBatch, MenuBase, transition, localScale);
            if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
            {
                loc.Y = PrintStats(loc, color, players[1], manager, spriteBatch, MenuBase, transition, localScale);
            }

            // Takes the lower of the safe-area bottom and 90% of the screen height, then moves up
            // by 2.5 * lineSpacing2 * fontScale. Example: safe bottom 680 and screen height 720
            // (90% is 648), with lineSpacing2 30 and fontScale 1, give 648 - 75 = 573.
            loc.Y = Math.Min(safeArea.Y + safeArea.Height, GameSettings.ScreenRect.Height * 0.9f) - 2.5f * lineSpacing2 * fontScale;
            // Clickable buttons and the mouse cursor are drawn only when the first player uses the
            // keyboard; otherwise text prompts take their place.
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Keyboard)
            {
                if (GameSettings.HasLeaderboard && GameSettings.DifficultySelect > 0)
                {
                    // Centred but never left of the safe area; when this button is drawn, the
                    // other two go one line lower.
                    loc.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)button1.Width / 2, safeArea.X);
                    button1.SetPosition(loc);
                    if (players[0].ScoreValid)
                    {
                        button1.Draw(gameTime, spriteBatch, MenuBase, fontScale, MenuBase.SelectColor * transition, MenuBase.TextColor * transition, true);
                    }
                    else
                    {
                        // An invalid score draws the button with DisableColor for both of its
                        // colours.
                        button1.Draw(gameTime, spriteBatch, MenuBase, fontScale, MenuBase.DisableColor * transition, MenuBase.DisableColor * transition, true);
                    }
                    loc.Y = loc.Y + lineSpacing2;
                }
                // The return button is centred on the left quarter line and clamped to the left
                // edge of the safe area.
                loc.X = Math.Max(GameSettings.ScreenRect.Width / 4 - (int)button2.Width / 2, safeArea.X);
                button2.SetPosition(loc);
                button2.Draw(gameTime, spriteBatch, MenuBase, fontScale, MenuBase.SelectColor * transition, MenuBase.TextColor * transition, true);

                // The load button is centred on the three-quarter line, and Math.Min keeps its
                // right edge inside the safe area. It is drawn on the demo-complete screen too,
                // though Update acts on it only when the state is Lost.
                loc.X = Math.Min(GameSettings.ScreenRect.Width * 3 / 4 - (int)button3.Width / 2, safeArea.X + safeArea.Width - button3.Width);
                button3.SetPosition(loc);
                button3.Draw(gameTime, spriteBatch, MenuBase, fontScale, MenuBase.SelectColor * transition, MenuBase.TextColor * transition, true);
                MenuBase.DrawMouseCursor(spriteBatch);
            }
            else
            {
                // The checkpoint line appears only after a loss. Either branch leaves the menu
                // line one line above the safe-area bottom: bottom - 2 lines + 1 line here, or
                // bottom - 1 line in the else branch.
                if (gameState == AbductedGame.GameStates.Lost)
                {
                    menuText = "$ Load Checkpoint";
                    loc.Y = GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height - 2 * lineSpacing2;
                    loc.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(menuText).X / 2, safeArea.X);
                    MenuBase.DrawMenuItem(spriteBatch, menuText, loc, false, fontScale, 0.75f, color, color);
                    loc.Y = loc.Y + lineSpacing2;
                }
                else
                {
                    loc.Y = GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height  - lineSpacing2;
                }
                menuText = "% to Return to Main Menu";
                loc.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(menuText).X / 2, safeArea.X);
                MenuBase.DrawMenuItem(spriteBatch, menuText, loc, false, fontScale, 0.75f, color, color);
            }
            spriteBatch.End();
        }

    }
}

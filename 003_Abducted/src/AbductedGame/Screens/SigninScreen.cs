/*
 * Sends the first player through sign-in and chooses the next game state. If no gamer is signed in
 * at that player's index, Update opens the sign-in guide once (Guide.ShowSignIn) and holds the
 * state while the guide is visible. After that, Signin2 and Signin3 refresh the player with
 * CheckGamer and branch on canPurchase. A signed-in gamer in the full version gets whatever state
 * CheckGamer returns, and every other case ends in SkipSave. Draw renders nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
	class SigninScreen : BaseScreen
	{
        const float scale = 0.8f;

        float fade;
        bool showGuide = true;

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
		{
		}

		public void Reset()
		{
			showGuide = true;
		}

		public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, AbductedGame.GameStates gameState)
		{
            // Fade rises 2 per second, so 0.25 s adds 0.5, and it is capped at 1.
            fade += (float)gameTime.ElapsedGameTime.TotalSeconds * 2;
            if (fade > 1)
                fade = 1;

            PlayerIndex playerIndex = AbductedGame.playerInfo[0].playerIndex;
            SignedInGamer gamer = Gamer.SignedInGamers[playerIndex];

            if (Guide.IsVisible)
            {
                return gameState;
            }

            if (gamer == null && showGuide)
            {
                if (!Guide.IsVisible)
                {
                    try
                    {
                        showGuide = false;
                        // Shows one sign-in pane and does not require an online profile; the flag
                        // is restored if the call throws, so a later frame retries.
                        Guide.ShowSignIn(1, false);
                    }
                    catch
                    {
                        showGuide = true;
                    }
                }
                return gameState;
            }

            if (gameState == AbductedGame.GameStates.Signin2)
            {
                showGuide = true;
                // CheckGamer is called before canPurchase is read, so the branch uses refreshed
                // player info.
                AbductedGame.CheckGamer(playerIndex, 0);
                if (AbductedGame.playerInfo[0].canPurchase)
                    return AbductedGame.GameStates.CanBuy;
                else
                    return AbductedGame.GameStates.CantBuy;
            }

            if (gameState == AbductedGame.GameStates.Signin3)
            {
                showGuide = true;
                AbductedGame.CheckGamer(playerIndex, 0);
                if (AbductedGame.playerInfo[0].canPurchase)
                    return AbductedGame.GameStates.CanBuy2;
                else
                    return AbductedGame.GameStates.CantBuy2;
            }

            if (gamer != null && !GameSettings.TrialMode)
            {
                showGuide = true;
                return AbductedGame.CheckGamer(playerIndex, 0);
            }

            // Reached when no gamer is signed in after the guide closed, or when the game is in
            // trial mode.
            showGuide = true;
			return AbductedGame.GameStates.SkipSave;
		}

		public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale)
		{
		}
	}
}

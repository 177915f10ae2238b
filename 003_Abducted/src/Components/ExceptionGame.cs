using System;
using System.Collections;
using System.IO;
using System.Reflection;
using EasyPak;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    /// <summary>
    /// Run by Program after the game stopped with an exception: shows the exception until
    /// B or escape is pressed. Without a font (the content may be what failed) the screen stays blank.
    /// </summary>
    class ExceptionGame : Game
    {
        const string errorTitle = "Unexpected Error";
        const string errorMessage = "The game had an unexpected error and had to shut down. We're sorry for the inconvenience.";

        Exception exception;
        GraphicsDeviceManager graphicsManager;
        SpriteBatch spriteBatch;
        SpriteFont font;

        public ExceptionGame(Exception e)
        {
            exception = e;
            // MonoGame deletes the failed game's GL context on this game's first frame, after that context's display was closed (a crash in GLX): forget it
            ((IList)typeof(GraphicsDevice).GetField("_disposeContexts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            graphicsManager = new GraphicsDeviceManager(this);
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            PakContentManager content = new PakContentManager(Services, "Content/demonhouse1.pak");
            try
            {
                font = content.Load<SpriteFont>("fonts/hud");
            }
            catch (Exception e) when (e is ContentLoadException || e is IOException)
            {
                font = null;
            }
        }

        protected override void Update(GameTime gameTime)
        {
            if (GamePad.GetState(PlayerIndex.One).Buttons.B == ButtonState.Pressed ||
                Keyboard.GetState().IsKeyDown(Keys.Escape))
            {
                Exit();
            }
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            if (font != null)
            {
                Rectangle safe = GraphicsDevice.Viewport.TitleSafeArea;
                string text = errorTitle + "\n" + errorMessage + "\n\n" + exception.ToString();
                int charsPerLine = (int)(safe.Width / font.MeasureString("0").X) - 3;
                string wrapped = "";
                foreach (string line in text.Split('\n'))
                {
                    for (int i = 0; i < line.Length; i += charsPerLine)
                        wrapped += line.Substring(i, Math.Min(charsPerLine, line.Length - i)).TrimEnd('\r') + "\n";
                }

                spriteBatch.Begin();
                spriteBatch.DrawString(font, wrapped, new Vector2(safe.X, safe.Y), Color.White);
                spriteBatch.DrawString(font, "Press B or [escape] to exit",
                    new Vector2(safe.X, safe.Bottom - font.LineSpacing), Color.White);
                spriteBatch.End();
            }
            base.Draw(gameTime);
        }
    }
}

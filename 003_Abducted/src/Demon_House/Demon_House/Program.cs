using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Abducted
{
#if WINDOWS || XBOX
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if (Debugger.IsAttached)
            {
                using (AbductedGame game = new AbductedGame(args))
                {
                    game.Run();
                }
            }
            else
            {
                try {
                    using (AbductedGame game = new AbductedGame(args))
                    {
                        game.Run();
                    }
                }
                catch(Exception e1)
                {
                    using (ExceptionGame game = new ExceptionGame(e1))
                    {
                        game.Run();
                    }
                }
            }
        }
    }
#endif
}

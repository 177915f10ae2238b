// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.Guide (Xbox LIVE guide: sign-in, message boxes, marketplace, trial state).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        /// <summary>True while a message box is shown (between BeginShowMessageBox and EndShowMessageBox).</summary>
        public static bool IsVisible { get; private set; }

        /// <summary>Trial (not purchased) unless set to false; nothing but a caller's own assignment changes it.</summary>
        public static bool SimulateTrialMode { get; set; } = true;

        public static bool IsTrialMode
        {
            get { return SimulateTrialMode; }
        }

        /// <summary>Shows the box and answers at once with the focus button through the callback.</summary>
        public static IAsyncResult BeginShowMessageBox(PlayerIndex player, string title, string text, IEnumerable<string> buttons,
            int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            TaskCompletionSource<int?> answer = new TaskCompletionSource<int?>(state);
            answer.SetResult(focusButton);
            IsVisible = true;
            if (callback != null)
                callback(answer.Task);
            return answer.Task;
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            IsVisible = false;
            return ((Task<int?>)result).Result;
        }

        /// <summary>Signs a local, non-guest profile in on the first paneCount pads that have none.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            for (PlayerIndex index = PlayerIndex.One; index <= PlayerIndex.Four && paneCount > 0; index++)
            {
                if (Gamer.SignedInGamers[index] == null)
                {
                    SignedInGamer.SignIn(new SignedInGamer(index));
                    paneCount--;
                }
            }
        }

        /// <summary>There is no marketplace: nothing is bought and the trial state stays as it is.</summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
        }
    }
}

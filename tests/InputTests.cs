/*
 * Tests Input's button checks by writing GamePadState values straight into Input's private per-pad
 * array and then calling the check methods, with no real pad attached. One test shows that a held
 * button counts once per press; the other shows that the joystick path reads the slot four past
 * the game-pad slot.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Abducted.Tests
{
    public class InputTests
    {
        // Input.Update fills gamePadState from the pads (0-3 game pads, 4-7 joysticks); the tests put there what a pad reports.
        internal static GamePadState[] PadStates(Input input)
        {
            // GetValue returns the array object itself, so a caller's element writes change what
            // input reads.
            return (GamePadState[])typeof(Input).GetField("gamePadState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(input);
        }

        static GamePadState Pressed(Buttons button)
        {
            return new GamePadState(new GamePadThumbSticks(), new GamePadTriggers(), new GamePadButtons(button), new GamePadDPad());
        }

        [Fact]
        public void HeldButton_FiresOncePerPress()
        {
            Input input = new Input(new GameServiceContainer());
            PlayerIndex saved = AbductedGame.playerInfo[0].playerIndex;
            // Player one is mapped to PlayerIndex.Two, whose game-pad slot is index 1; the finally
            // restores this static mapping for later tests.
            AbductedGame.playerInfo[0].playerIndex = PlayerIndex.Two;
            bool[] fired = new bool[4];
            Buttons[] frames = { Buttons.A, Buttons.A, Buttons.None, Buttons.A };
            try
            {
                for (int i = 0; i < frames.Length; i++)
                {
                    PadStates(input)[1] = Pressed(frames[i]);
                    input.Copy();
                    fired[i] = input.CheckButtonToggle2(Buttons.A, 0, AbductedGame.PlayerController.GamePad);
                }
            }
            finally
            {
                AbductedGame.playerInfo[0].playerIndex = saved;
            }
            // A frame gives true only when A is down and the frame before had it up: frames 1 and
            // 4.
            Assert.Equal(new[] { true, false, false, true }, fired);
        }

        [Fact]
        public void JoyStickPlayer_ReadsThePadAfterTheFourGamePads()
        {
            Input input = new Input(new GameServiceContainer());
            // PlayerIndex.Two as a joystick reads slot 4 + 1 = 5; read as a game pad it uses slot
            // 1, which is still empty, so that check gives false.
            PadStates(input)[5] = Pressed(Buttons.Back);
            Assert.True(input.CheckButtonToggle(Buttons.Back, PlayerIndex.Two, AbductedGame.PlayerController.JoyStick));
            Assert.False(input.CheckButtonToggle(Buttons.Back, PlayerIndex.Two, AbductedGame.PlayerController.GamePad));
        }
    }
}

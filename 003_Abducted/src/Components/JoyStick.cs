using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    /// <summary>
    /// Reads the pads and joysticks once a frame as eight GamePadStates: 0 - 3 are the pads,
    /// 4 - 7 the joysticks, whose button n shows as ControllerSettings.ButtonType[n].
    /// </summary>
    class JoyStick
    {
        const int ControllerCount = 8;
        GamePadState[] states = new GamePadState[ControllerCount];

        /// <summary>
        /// MonoGame's Joystick needs no window or device, so there is nothing to set up.
        /// </summary>
        public void Initialize(GameServiceContainer services)
        {
        }

        public void Update()
        {
            for (int i = 0; i < 4; i++)
            {
                states[i] = GamePad.GetState((PlayerIndex)i);
                states[i + 4] = ReadJoyStick(i);
            }
        }

        public GamePadState GetState(int index)
        {
            return states[index];
        }

        GamePadState ReadJoyStick(int index)
        {
            JoystickState joyStick = Joystick.GetState(index);
            if (!joyStick.IsConnected)
                return new GamePadState();

            Buttons buttons = 0;
            for (int i = 0; i < joyStick.Buttons.Length && i < ControllerSettings.ButtonType.Length; i++)
            {
                if (joyStick.Buttons[i] == ButtonState.Pressed)
                    buttons |= ControllerSettings.ButtonType[i];
            }

            Vector2 left = Vector2.Zero, right = Vector2.Zero;
            if (joyStick.Axes.Length >= 2)
                left = new Vector2(joyStick.Axes[0], -joyStick.Axes[1]) / 32768f;
            if (joyStick.Axes.Length >= 4)
                right = new Vector2(joyStick.Axes[2], -joyStick.Axes[3]) / 32768f;

            GamePadDPad dPad = new GamePadDPad();
            if (joyStick.Hats.Length > 0)
            {
                JoystickHat hat = joyStick.Hats[0];
                dPad = new GamePadDPad(hat.Up, hat.Down, hat.Left, hat.Right);
            }

            return new GamePadState(new GamePadThumbSticks(left, right), new GamePadTriggers(), new GamePadButtons(buttons), dPad);
        }
    }
}

using System;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    /// <summary>
    /// A player's button mapping for joysticks: ButtonsList[button] is the joystick button (0 - 11)
    /// that does the job of the pad button ButtonType[button]. Saved as xml by the save screen.
    /// </summary>
    public class ControllerSettings
    {
        /// <summary>
        /// The pad buttons in the order Input.CheckButtons reports them (0 - 11), then the d-pad up and down the menus use.
        /// </summary>
        public static Buttons[] ButtonType = {
            Buttons.Start, Buttons.Back, Buttons.A, Buttons.B, Buttons.X, Buttons.Y,
            Buttons.LeftShoulder, Buttons.LeftTrigger, Buttons.LeftStick,
            Buttons.RightShoulder, Buttons.RightTrigger, Buttons.RightStick,
            Buttons.DPadUp, Buttons.DPadDown
        };

        public int[] ButtonsList = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 };
    }
}

/*
 * Polls the keyboard, the mouse and eight controller slots, and answers whether a key or button is
 * held or was just pressed by comparing the current snapshot with the previous one. Slot numbers
 * 0–3 are used for the GamePad controller kind, and other kinds add 4 to the player index. Update
 * shifts and refills the first set of snapshots under inputLock. Copy then copies that set, under
 * the same lock, into a second set that is read by the members ending in 2, by CheckStart and by
 * GameState. Rumble requests are queued under a separate lock and applied by DoForceFeedback,
 * which Update runs first.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    class Input
    {
        /// <summary>
        /// Eight slots: indices 0–3 are read for the GamePad kind, and 4–7 are reached by adding 4
        /// to a PlayerIndex for the other kind.
        /// </summary>
        const int ControllerCount = 8;
        /// <summary>
        /// Snapshot from the previous Update; each toggle check compares it with gamePadState.
        /// </summary>
        GamePadState[] oldGamePadState = new GamePadState[ControllerCount];
        GamePadState[] gamePadState = new GamePadState[ControllerCount];

        /// <summary>
        /// Second set, written only by Copy, so its toggles compare one Copy call with the one
        /// before it, not one Update with the one before it.
        /// </summary>
        GamePadState[] oldGamePadState2 = new GamePadState[ControllerCount];
        GamePadState[] gamePadState2 = new GamePadState[ControllerCount];

        JoyStick joyStick;
        KeyboardState oldKeyboardState;
        KeyboardState keyState;
        MouseState oldMouseState;
        MouseState mouseState;
        /// <summary>
        /// The second set has no previous mouse snapshot, so mouse toggles exist only for the first
        /// set.
        /// </summary>
        MouseState mouseState2;
        KeyboardState oldKeyboardState2;
        KeyboardState keyState2;
        /// <summary>
        /// Update stores the state it is given in gameState1, and Copy moves it to gameState2,
        /// which GameState returns.
        /// </summary>
        AbductedGame.GameStates gameState1;
        AbductedGame.GameStates gameState2;
        
        
        /// <summary>
        /// Pending rumble requests per slot, written by SetForceFeedback and cleared by
        /// DoForceFeedback once they are taken.
        /// </summary>
        bool[] ForceFeedback = new bool[ControllerCount];
        FFInfo[] ForceFeedbackInfo = new FFInfo[ControllerCount];
        /// <summary>
        /// Working copies that DoForceFeedback reads outside the lock.
        /// </summary>
        bool[] ForceFeedback2 = new bool[ControllerCount];
        FFInfo[] ForceFeedbackInfo2 = new FFInfo[ControllerCount];
        /// <summary>
        /// Per-slot rumble progress: Time is the number of seconds left, and Active marks that the
        /// motors were switched on.
        /// </summary>
        FFStatus[] ForceFeedbackStatus2 = new FFStatus[ControllerCount];

        /// <summary>
        /// Guards the current snapshots while Update writes them and Copy reads them; inputLock2
        /// guards only the pending rumble requests.
        /// </summary>
        object inputLock = new object();
        object inputLock2 = new object();
        /// <summary>
        /// One accumulator and one held flag per axis, shared by every player index passed to the
        /// thumbstick stepping methods.
        /// </summary>
        float vertThumbStickMove;
        float horzThumbStickMove;
        bool lastVertThumbStick;
        bool lastHorzThumbStick;

        /// <summary>
        /// Set by the constructor, so it refers to the most recently built instance.
        /// </summary>
        public static Input Controller;

        /// <summary>
        /// A rumble request: Duration is counted down in seconds by DoForceFeedback, and Strength
        /// drives both motors.
        /// </summary>
        public struct FFInfo
        {
            public float Duration;
            public float Strength;

            public FFInfo(float m_duration, float m_strength)
            {
                Duration = m_duration;
                Strength = m_strength;
            }
        }

        public struct FFStatus
        {
            public float Time;
            public bool Active;
        }

        public Input(GameServiceContainer services)
        {
            Controller = this;
            joyStick = new JoyStick();
            joyStick.Initialize(services);
            
        }

        /// <summary>
        /// index selects the GameSettings.ForceFeedback switch, and playerIndex selects the slot. A
        /// zero or negative duration is ignored, strength defaults to 0.5, and a second request for
        /// the same slot before the next DoForceFeedback replaces the first.
        /// </summary>
        public void SetForceFeedback(int index, PlayerIndex playerIndex, float duration)
        {
            if (duration <= 0)
                return;

            if (GameSettings.ForceFeedback[index])
            {
                lock (inputLock2)
                {
                    ForceFeedbackInfo[(int)playerIndex] = new FFInfo(duration, 0.5f);
                    ForceFeedback[(int)playerIndex] = true;
                }
            }
        }

        /// <summary>
        /// Same as the overload above, but with an explicit strength for both motors.
        /// </summary>
        public void SetForceFeedback(int index, PlayerIndex playerIndex, float duration, float strength)
        {
            if (duration <= 0)
                return;

            if (GameSettings.ForceFeedback[index])
            {
                lock (inputLock2)
                {
                    ForceFeedbackInfo[(int)playerIndex] = new FFInfo(duration, strength);
                    ForceFeedback[(int)playerIndex] = true;
                }
            }
        }

        /// <summary>
        /// Applies queued requests and counts running rumbles down. Example: a 0.3 s request at
        /// strength 0.5 on an idle slot sets Time to 0.3 and starts vibration at 0.5. At 1/60 s per
        /// later call, Time drops to zero or below on the 18th call, and the motors stop. A call
        /// that takes a request does not count down.
        /// </summary>
        public void DoForceFeedback(TimeSpan ElapsedGameTime)
        {
            lock (inputLock2)
            {
                // The requests are copied and cleared inside the lock so the loop can run without
                // it; a request that arrives during the loop waits for the next call.
                Array.Copy(ForceFeedbackInfo, ForceFeedbackInfo2, ControllerCount);
                Array.Copy(ForceFeedback, ForceFeedback2, ControllerCount);

                for (int i = 0; i < ControllerCount; i++)
                    ForceFeedback[i] = false;
            }

            for (int i = 0; i < ControllerCount; i++)
            {
                if (ForceFeedback2[i])
                {
                    ForceFeedback2[i] = false;
                    // A rumble that is already running is only lengthened, to the new duration if
                    // that is longer; its strength is not changed.
                    if (ForceFeedbackStatus2[i].Active)
                    {
                        if (ForceFeedbackInfo2[i].Duration > ForceFeedbackStatus2[i].Time)
                            ForceFeedbackStatus2[i].Time = ForceFeedbackInfo2[i].Duration;
                    }
                    else if(ForceFeedbackInfo2[i].Duration > 0)
                    {
                        ForceFeedbackStatus2[i].Time = ForceFeedbackInfo2[i].Duration;
                        ForceFeedbackStatus2[i].Active = true;
                        GamePad.SetVibration((PlayerIndex)i, ForceFeedbackInfo2[i].Strength, ForceFeedbackInfo2[i].Strength);
                    }
                }
                else if (ForceFeedbackStatus2[i].Time > 0)
                {
                    ForceFeedbackStatus2[i].Time -= (float)ElapsedGameTime.TotalSeconds;
                    if (ForceFeedbackStatus2[i].Time <= 0)
                    {
                        ForceFeedbackStatus2[i].Active = false;
                        GamePad.SetVibration((PlayerIndex)i, 0, 0);
                    }
                }
                else if (ForceFeedbackStatus2[i].Active)
                {
                    GamePad.SetVibration((PlayerIndex)i, 0, 0);
                    ForceFeedbackStatus2[i].Active = false;
                }
            }
        }

        /// <summary>
        /// The order matters: rumble first, then joyStick.Update, then the current states shift to
        /// the old ones, and only then are new states read, so each old/new pair covers exactly one
        /// Update.
        /// </summary>
        public void Update(TimeSpan ElapsedGameTime, AbductedGame.GameStates gameState)
        {
            DoForceFeedback(ElapsedGameTime);

            joyStick.Update();

            // These shifts happen outside the lock because Copy never reads the old states.
            oldKeyboardState = keyState;
            oldMouseState = mouseState;

            for (int i = 0; i < ControllerCount; i++)
                oldGamePadState[i] = gamePadState[i];

            // The lock keeps Copy from seeing a keyboard snapshot from this Update alongside
            // controller or mouse snapshots from the previous one.
            lock (inputLock)
            {
                keyState = Keyboard.GetState();
                for (int i = 0; i < ControllerCount; i++)
                    gamePadState[i] = joyStick.GetState(i);
                mouseState = Mouse.GetState();
                gameState1 = gameState;
            }
        }

        /// <summary>
        /// Moves the second set's current states to its old ones, then takes the latest first-set
        /// snapshots. All of this runs under inputLock, so the copied keyboard, controllers, mouse
        /// and game state all come from the same Update.
        /// </summary>
        public void Copy()
        {
            lock (inputLock)
            {
                oldKeyboardState2 = keyState2;
                for (int i = 0; i < ControllerCount; i++)
                    oldGamePadState2[i] = gamePadState2[i];
                keyState2 = keyState;
                for (int i = 0; i < ControllerCount; i++)
                    gamePadState2[i] = gamePadState[i];
                mouseState2 = mouseState;
                gameState2 = gameState1;
            }
        }

        public AbductedGame.GameStates GameState
        {
            get { return gameState2; }
        }

        /// <summary>
        /// True only on the Update in which the key changes from up to down; while it is held, it
        /// returns false.
        /// </summary>
        public bool CheckKeyToggle(Keys key)
        {
            return keyState.IsKeyDown(key) && oldKeyboardState.IsKeyUp(key);
        }

        public bool CheckKey(Keys key)
        {
            return keyState.IsKeyDown(key);
        }

        /// <summary>
        /// True when at least one key is down in the current snapshot.
        /// </summary>
        public bool CheckKeys()
        {
            Keys[] keys = keyState.GetPressedKeys();
            return keys.Length > 0;
        }

        /// <summary>
        /// Returns a code for the first newly pressed button, checked in a fixed order: Start 0,
        /// Back 1, A 2, B 3, X 4, Y 5, left shoulder, trigger and stick 6–8, right shoulder,
        /// trigger and stick 9–11. It returns -1 when none is newly pressed. If Start and A go down
        /// together, it returns 0.
        /// </summary>
        public int CheckButtons(PlayerIndex index, AbductedGame.PlayerController controller)
        {
            GamePadState state;
            GamePadState oldState;

            if (controller == AbductedGame.PlayerController.GamePad)
            {
                state = gamePadState[(int)index];
                oldState = oldGamePadState[(int)index];
            }
            else
            {
                state = gamePadState[(int)index + 4];
                oldState = oldGamePadState[(int)index + 4];
            }

            if (state.IsButtonDown(Buttons.Start) && !oldState.IsButtonDown(Buttons.Start))
                return 0;
            if (state.IsButtonDown(Buttons.Back) && !oldState.IsButtonDown(Buttons.Back))
                return 1;
            if (state.IsButtonDown(Buttons.A) && !oldState.IsButtonDown(Buttons.A))
                return 2;
            if (state.IsButtonDown(Buttons.B) && !oldState.IsButtonDown(Buttons.B))
                return 3;
            if (state.IsButtonDown(Buttons.X) && !oldState.IsButtonDown(Buttons.X))
                return 4;
            if (state.IsButtonDown(Buttons.Y) && !oldState.IsButtonDown(Buttons.Y))
                return 5;
            if (state.IsButtonDown(Buttons.LeftShoulder) && !oldState.IsButtonDown(Buttons.LeftShoulder))
                return 6;
            if (state.IsButtonDown(Buttons.LeftTrigger) && !oldState.IsButtonDown(Buttons.LeftTrigger))
                return 7;
            if (state.IsButtonDown(Buttons.LeftStick) && !oldState.IsButtonDown(Buttons.LeftStick))
                return 8;
            if (state.IsButtonDown(Buttons.RightShoulder) && !oldState.IsButtonDown(Buttons.RightShoulder))
                return 9;
            if (state.IsButtonDown(Buttons.RightTrigger) && !oldState.IsButtonDown(Buttons.RightTrigger))
                return 10;
            if (state.IsButtonDown(Buttons.RightStick) && !oldState.IsButtonDown(Buttons.RightStick))
                return 11;

            return -1;
        }

        /// <summary>
        /// index is a position in AbductedGame.playerInfo, not a slot. For the GamePad kind,
        /// buttonType indexes ControllerSettings.ButtonType directly. For the other kind, it first
        /// maps through that player's ButtonsList, so only the other kind follows the player's
        /// button mapping.
        /// </summary>
        public bool CheckButtonToggle(int buttonType, int index, AbductedGame.PlayerController controller)
        {
            PlayerIndex playerIndex = AbductedGame.playerInfo[index].playerIndex;
            Buttons button;

            if (controller == AbductedGame.PlayerController.GamePad)
            {
                button = ControllerSettings.ButtonType[buttonType];
                return gamePadState[(int)playerIndex].IsButtonDown(button) && oldGamePadState[(int)playerIndex].IsButtonUp(button);
            }
            else
            {
                int bType = GameSettings.controllerSettings[index].ButtonsList[buttonType];
                button = ControllerSettings.ButtonType[bType];
                return gamePadState[(int)playerIndex + 4].IsButtonDown(button) && oldGamePadState[(int)playerIndex + 4].IsButtonUp(button);
            }
        }

        /// <summary>
        /// Looks up the player's PlayerIndex, then uses the slot-based overload.
        /// </summary>
        public bool CheckButtonToggle(Buttons button, int index, AbductedGame.PlayerController controller)
        {
            return CheckButtonToggle(button, AbductedGame.playerInfo[index].playerIndex, controller);
        }

        /// <summary>
        /// Fresh press: down now and up in the previous snapshot.
        /// </summary>
        public bool CheckButtonToggle(Buttons button, PlayerIndex playerIndex, AbductedGame.PlayerController controller)
        {
            int i = controller == AbductedGame.PlayerController.GamePad ? (int)playerIndex : (int)playerIndex + 4;
            return gamePadState[i].IsButtonDown(button) && oldGamePadState[i].IsButtonUp(button);
        }

        /// <summary>
        /// index is a position in AbductedGame.playerInfo and is resolved to that player's
        /// PlayerIndex.
        /// </summary>
        public bool CheckButton(Buttons button, int index, AbductedGame.PlayerController controller)
        {
            return CheckButton(button, AbductedGame.playerInfo[index].playerIndex, controller);
        }

        public bool CheckButton(Buttons button, PlayerIndex playerIndex, AbductedGame.PlayerController controller)
        {
            if (controller == AbductedGame.PlayerController.GamePad)
                return gamePadState[(int)playerIndex].IsButtonDown(button);

            return gamePadState[(int)playerIndex + 4].IsButtonDown(button);
        }

        /// <summary>
        /// A held-button version of the int CheckButtonToggle, with the same rule that only the
        /// non-GamePad kind maps through ButtonsList.
        /// </summary>
        public bool CheckButton(int buttonType, int index, AbductedGame.PlayerController controller)
        {
            PlayerIndex playerIndex = AbductedGame.playerInfo[index].playerIndex;
            Buttons button;

            if (controller == AbductedGame.PlayerController.GamePad)
            {
                button = ControllerSettings.ButtonType[buttonType];
                return gamePadState[(int)playerIndex].IsButtonDown(button);
            }
            else
            {
                int bType = GameSettings.controllerSettings[index].ButtonsList[buttonType];
                button = ControllerSettings.ButtonType[bType];
                return gamePadState[(int)playerIndex + 4].IsButtonDown(button);
            }
        }

        public bool IsConnected(PlayerIndex index, AbductedGame.PlayerController controller)
        {
            if (controller == AbductedGame.PlayerController.GamePad)
                return gamePadState[(int)index].IsConnected;
            return gamePadState[(int)index + 4].IsConnected;
        }

        /// <summary>
        /// index is a raw slot from 0 to 7, so no offset is added.
        /// </summary>
        public bool IsConnected(int index)
        {
            return gamePadState[index].IsConnected;
        }

        public Vector2 LeftThumbStick(PlayerIndex index, AbductedGame.PlayerController controller)
        {
            if (controller == AbductedGame.PlayerController.GamePad)
                return gamePadState[(int)index].ThumbSticks.Left;
            return gamePadState[(int)index + 4].ThumbSticks.Left;
        }

        /// <summary>
        /// index is a raw slot from 0 to 7.
        /// </summary>
        public Vector2 LeftThumbStick(int index)
        {
            return gamePadState[index].ThumbSticks.Left;
        }

        public Vector2 RightThumbStick(PlayerIndex index, AbductedGame.PlayerController controller)
        {
            if (controller == AbductedGame.PlayerController.GamePad)
                return gamePadState[(int)index].ThumbSticks.Right;
            return gamePadState[(int)index + 4].ThumbSticks.Right;
        }

        public Point MouseLocation
        {
            get { return new Point(mouseState.X, mouseState.Y); }
        }

        /// <summary>
        /// The comparisons are strict, so the edge at 0 counts as outside. Example: with a width of
        /// 800, X 799 is inside, and X 0 and X 800 are outside.
        /// </summary>
        public bool InWindow()
        {
            return mouseState.X > 0 && mouseState.X < GameSettings.ScreenRect.Width && mouseState.Y > 0 && mouseState.Y < GameSettings.ScreenRect.Height;
        }

        /// <summary>
        /// True only on the Update in which the left button goes down while the pointer is inside
        /// the window.
        /// </summary>
        public bool LeftButtonToggle
        {
            get { return mouseState.LeftButton == ButtonState.Pressed && InWindow() && oldMouseState.LeftButton == ButtonState.Released; }
        }

        public bool RightButtonToggle
        {
            get { return mouseState.RightButton == ButtonState.Pressed && InWindow() && oldMouseState.RightButton == ButtonState.Released; }
        }

        /// <summary>
        /// Finds the lowest slot in the second set whose Start was newly pressed, skipping the slot
        /// used by player 0. A GamePad player 0 skips its index, a JoyStick player 0 skips its
        /// index plus 4, and any other kind skips nothing. Example: if player 0 is a GamePad on
        /// PlayerIndex.Two, slot 1 is skipped, so presses on slots 1 and 5 together return 5.
        /// </summary>
        public int CheckStart()
        {
            int skipPlayerIndex;

            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.GamePad)
                skipPlayerIndex = (int)AbductedGame.playerInfo[0].playerIndex;
            else if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.JoyStick)
                skipPlayerIndex = (int)AbductedGame.playerInfo[0].playerIndex + 4;
            else
                skipPlayerIndex = -1;

            if (skipPlayerIndex != 0 && gamePadState2[0].IsButtonDown(Buttons.Start) && !oldGamePadState2[0].IsButtonDown(Buttons.Start))
                return 0;
            if (skipPlayerIndex != 1 && gamePadState2[1].IsButtonDown(Buttons.Start) && !oldGamePadState2[1].IsButtonDown(Buttons.Start))
                return 1;
            if (skipPlayerIndex != 2 && gamePadState2[2].IsButtonDown(Buttons.Start) && !oldGamePadState2[2].IsButtonDown(Buttons.Start))
                return 2;
            if (skipPlayerIndex != 3 && gamePadState2[3].IsButtonDown(Buttons.Start) && !oldGamePadState2[3].IsButtonDown(Buttons.Start))
                return 3;
            if (skipPlayerIndex != 4 && gamePadState2[4].IsButtonDown(Buttons.Start) && !oldGamePadState2[4].IsButtonDown(Buttons.Start))
                return 4;
            if (skipPlayerIndex != 5 && gamePadState2[5].IsButtonDown(Buttons.Start) && !oldGamePadState2[5].IsButtonDown(Buttons.Start))
                return 5;
            if (skipPlayerIndex != 6 && gamePadState2[6].IsButtonDown(Buttons.Start) && !oldGamePadState2[6].IsButtonDown(Buttons.Start))
                return 6;
            if (skipPlayerIndex != 7 && gamePadState2[7].IsButtonDown(Buttons.Start) && !oldGamePadState2[7].IsButtonDown(Buttons.Start))
                return 7;

            return -1;
        }

        /// <summary>
        /// Turns vertical tilt into single steps. Tilt below 0.5 returns 0 and resets. The first
        /// tilted call returns the sign at once, and after that thumb*elapsed*4 builds up until it
        /// passes ±1. Example: at full tilt with elapsed 0.016, each call adds 0.064, so the next
        /// step comes on the 16th call.
        /// </summary>
        public int GetVertThumbStick(PlayerIndex index, AbductedGame.PlayerController controller, float elapsed)
        {
            float thumb;

            if (controller == AbductedGame.PlayerController.GamePad)
                thumb = gamePadState[(int)index].ThumbSticks.Left.Y;
            else 
                thumb = gamePadState[(int)index + 4].ThumbSticks.Left.Y;

            if (Math.Abs(thumb) < 0.5)
            {
                lastVertThumbStick = false;
                return 0;
            }

            // On the first tilted call this sum is discarded by the reset just below it.
            vertThumbStickMove += thumb * elapsed * 4;
            if (!lastVertThumbStick)
            {
                vertThumbStickMove = 0;
                lastVertThumbStick = true;
                if (thumb > 0)
                    return 1;
                return -1;
            }

            if (vertThumbStickMove > 1)
            {
                vertThumbStickMove = 0;
                lastVertThumbStick = true;
                return 1;
            }

            if (vertThumbStickMove < -1)
            {
                vertThumbStickMove = 0;
                lastVertThumbStick = true;
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Works like GetVertThumbStick on the X axis, except that the step fires at exactly ±1 as
        /// well, because of &gt;= and &lt;=.
        /// </summary>
        public int GetHorzThumbStick(PlayerIndex index, AbductedGame.PlayerController controller, float elapsed)
        {
            float thumb;

            if (controller == AbductedGame.PlayerController.GamePad)
                thumb = gamePadState[(int)index].ThumbSticks.Left.X;
            else
                thumb = gamePadState[(int)index + 4].ThumbSticks.Left.X;

            if (Math.Abs(thumb) < 0.5)
            {
                lastHorzThumbStick = false;
                return 0;
            }

            horzThumbStickMove += thumb * elapsed * 4;
            if (!lastHorzThumbStick)
            {
                horzThumbStickMove = 0;
                lastHorzThumbStick = true;
                if (thumb > 0)
                    return 1;
                return -1;
            }

            if (horzThumbStickMove >= 1)
            {
                horzThumbStickMove = 0;
                lastHorzThumbStick = true;
                return 1;
            }

            if (horzThumbStickMove <= -1)
            {
                horzThumbStickMove = 0;
                lastHorzThumbStick = true;
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// The raw state of the current mouse snapshot; it needs no previous state and no window
        /// check.
        /// </summary>
        public ButtonState LeftButton
        {
            get { return mouseState.LeftButton; }
        }

        public ButtonState MiddleButton
        {
            get { return mouseState.MiddleButton; }
        }

        public ButtonState RightButton
        {
            get { return mouseState.RightButton; }
        }



        /// <summary>
        /// The second-set versions below read only the snapshots that Copy took.
        /// </summary>
        public bool CheckKeyToggle2(Keys key)
        {
            return keyState2.IsKeyDown(key) && oldKeyboardState2.IsKeyUp(key);
        }

        public bool CheckKey2(Keys key)
        {
            return keyState2.IsKeyDown(key);
        }

        /// <summary>
        /// Unlike CheckButtonToggle, this maps buttonType through the player's ButtonsList for both
        /// controller kinds.
        /// </summary>
        public bool CheckButtonToggle2(int buttonType, int index, AbductedGame.PlayerController controller)
        {
            int bType = GameSettings.controllerSettings[index].ButtonsList[buttonType];
            Buttons button = ControllerSettings.ButtonType[bType];
            PlayerIndex playerIndex = AbductedGame.playerInfo[index].playerIndex;

            if (controller == AbductedGame.PlayerController.GamePad)
            {
                return gamePadState2[(int)playerIndex].IsButtonDown(button) && oldGamePadState2[(int)playerIndex].IsButtonUp(button);
            }
            else
            {
                return gamePadState2[(int)playerIndex + 4].IsButtonDown(button) && oldGamePadState2[(int)playerIndex + 4].IsButtonUp(button);
            }
        }

        /// <summary>
        /// A fresh press is judged between the two latest Copy calls.
        /// </summary>
        public bool CheckButtonToggle2(Buttons button, int index, AbductedGame.PlayerController controller)
        {
            PlayerIndex playerIndex = AbductedGame.playerInfo[index].playerIndex;
            int i = controller == AbductedGame.PlayerController.GamePad ? (int)playerIndex : (int)playerIndex + 4;
            return gamePadState2[i].IsButtonDown(button) && oldGamePadState2[i].IsButtonUp(button);
        }

        /// <summary>
        /// Maps through ButtonsList for both kinds, as CheckButtonToggle2 does.
        /// </summary>
        public bool CheckButton2(int buttonType, int index, AbductedGame.PlayerController controller)
        {
            PlayerIndex playerIndex = AbductedGame.playerInfo[index].playerIndex;
            int bType = GameSettings.controllerSettings[index].ButtonsList[buttonType];
            Buttons button = ControllerSettings.ButtonType[bType];

            if (controller == AbductedGame.PlayerController.GamePad)
                return gamePadState2[(int)playerIndex].IsButtonDown(button);

            return gamePadState2[(int)playerIndex + 4].IsButtonDown(button);
        }

        /// <summary>
        /// Connection state as of the latest Copy.
        /// </summary>
        public bool IsConnected2(PlayerIndex index, AbductedGame.PlayerController controller)
        {
            if (controller == AbductedGame.PlayerController.GamePad)
                return gamePadState2[(int)index].IsConnected;
            return gamePadState2[(int)index + 4].IsConnected;
        }

        public Vector2 LeftThumbStick2(PlayerIndex index, AbductedGame.PlayerController controller)
        {
            if (controller == AbductedGame.PlayerController.GamePad)
                return gamePadState2[(int)index].ThumbSticks.Left;
            return gamePadState2[(int)index + 4].ThumbSticks.Left;
        }

        public Vector2 RightThumbStick2(PlayerIndex index, AbductedGame.PlayerController controller)
        {
            if (controller == AbductedGame.PlayerController.GamePad)
                return gamePadState2[(int)index].ThumbSticks.Right;
            return gamePadState2[(int)index + 4].ThumbSticks.Right;
        }

        /// <summary>
        /// The pointer position as of the latest Copy, with no window check.
        /// </summary>
        public Point MouseLocation2
        {
            get { return new Point(mouseState2.X, mouseState2.Y); }
        }

        public ButtonState LeftButton2
        {
            get { return mouseState2.LeftButton; }
        }

        public ButtonState MiddleButton2
        {
            get { return mouseState2.MiddleButton; }
        }

        public ButtonState RightButton2
        {
            get { return mouseState2.RightButton; }
        }
    }
}

/*
 * Polls the keyboard, the mouse and four gamepads once per frame through a lazily created shared
 * instance. It keeps both the latest and the preceding state so callers can tell a press that
 * began this frame from a held button. Update must be called once each frame before any query,
 * because every query reads the stored states rather than the devices. Update also fades a
 * left-motor rumble started by ThrobController while the vibration setting is 1, and stops any
 * remaining rumble when it is not. Controller queries index the arrays by PlayerIndex, with One to
 * Four mapping to 0 to 3.
 */
using System;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;


namespace BlockSlider.Helpers
{
    class InputHelper
    {
        private KeyboardState previousKeyboardState;
        private KeyboardState currentKeyboardState;

        private MouseState previousMouseState;
        private MouseState currentMouseState;

        private GamePadState[] gamePadStates;
        private GamePadState[] previousGamePadStates;
        /// <summary>
        /// Stored left-motor strength per pad; zero means no rumble is being faded for that pad.
        /// </summary>
        private float[] leftMotorVibration = new float[4];

        #region Singleton
        private static InputHelper instance;
        private InputHelper()
        {
            // The current keyboard and mouse states are left at their defaults, so on the first
            // Update the previous state is empty and any key or button already held reads as
            // pressed that frame.
            previousKeyboardState = new KeyboardState();
            previousMouseState = new MouseState();

            gamePadStates = new GamePadState[4];
            previousGamePadStates = new GamePadState[4];

            for (int i = 0; i < previousGamePadStates.Length; i++)
            {
                gamePadStates[i] = new GamePadState();
                previousGamePadStates[i] = new GamePadState();
                leftMotorVibration[i] = 0;
            }
        }
        #endregion

        /// <summary>
        /// Updates the current and previous device states up to 4 controllers
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // Shifting current into previous before reading the devices is what makes the
            // pressed-this-frame checks compare this frame with the last; calling Update twice in
            // one frame would make both states equal and hide presses.
            previousKeyboardState = currentKeyboardState;
            currentKeyboardState = Keyboard.GetState();

            previousMouseState = currentMouseState;
            currentMouseState = Mouse.GetState();

            for (int i = 0; i < previousGamePadStates.Length; i++)
            {
                previousGamePadStates[i] = gamePadStates[i];
                gamePadStates[i] = GamePad.GetState((PlayerIndex)i);
            }

            if (BlockSlider.settings.vibration == 1)
            {
                // Fade out vibration
                for (int i = 0; i < 4; i++)
                {
                    if (leftMotorVibration[i] > 0.0f)
                    {
                        if (IsGamePadConnected((PlayerIndex)i) && GamePad.GetCapabilities((PlayerIndex)i).HasLeftVibrationMotor)
                        {
                            // Each frame the strength is multiplied by 0.94 and clamped below 1
                            // before being sent: starting at 0.95 it goes 0.893, 0.839, 0.789, and
                            // falls under 0.001 after about 111 frames, when it is zeroed and no
                            // more values are sent for that pad.
                            leftMotorVibration[i] *= (throbVibrationFalloff);

                            leftMotorVibration[i] = MathHelper.Clamp(leftMotorVibration[i], 0.0f, 0.999f);

                            GamePad.SetVibration((PlayerIndex)i, leftMotorVibration[i], 0.0f);

                            if (leftMotorVibration[i] < minVibration)
                            {
                                leftMotorVibration[i] = 0.0f;
                            }
                        }
                        else
                        {
                            // A pad that is unplugged or has no left motor just has its stored
                            // strength dropped, with nothing sent to it.
                            leftMotorVibration[i] = 0.0f;
                        }
                    }
                }
            }
            else
            {
                // Vibration turned off: stop a throb still fading out
                for (int i = 0; i < 4; i++)
                {
                    if (leftMotorVibration[i] > 0.0f)
                    {
                        // Both motors are set to zero, and only for pads with a fade still in
                        // progress.
                        GamePad.SetVibration((PlayerIndex)i, 0.0f, 0.0f);
                        leftMotorVibration[i] = 0.0f;
                    }
                }
            }
        }

        #region Controller
        public bool IsGamePadConnected(PlayerIndex index)
        {
            return gamePadStates[(int)index].IsConnected;
        }
        public bool HasGamePadJustConnected(PlayerIndex index)
        {
            // True only on the first Update after the pad reports connected; the next Update sees
            // it connected in both states.
            return gamePadStates[(int)index].IsConnected && !previousGamePadStates[(int)index].IsConnected;
        }
        public bool HasGamePadJustDisconnected(PlayerIndex index)
        {
            return !gamePadStates[(int)index].IsConnected && previousGamePadStates[(int)index].IsConnected;
        }
        public Vector2 GetLeftThumbStick(PlayerIndex index)
        {
            return gamePadStates[(int)index].ThumbSticks.Left;
        }
        public Vector2 GetRightThumbStick(PlayerIndex index)
        {
            return gamePadStates[(int)index].ThumbSticks.Right;
        }
        public float GetLeftTrigger(PlayerIndex index)
        {
            return gamePadStates[(int)index].Triggers.Left;
        }
        public float GetRightTrigger(PlayerIndex index)
        {
            return gamePadStates[(int)index].Triggers.Right;
        }
        public Vector2 GetLeftThumbStickDelta(PlayerIndex index)
        {
            // Change since the previous Update, for example a left stick X moving from 0.2 to 0.7
            // gives 0.5 on X.
            return gamePadStates[(int)index].ThumbSticks.Left - previousGamePadStates[(int)index].ThumbSticks.Left;
        }
        public Vector2 GetRightThumbStickDelta(PlayerIndex index)
        {
            return gamePadStates[(int)index].ThumbSticks.Right - previousGamePadStates[(int)index].ThumbSticks.Right;
        }
        public float GetLeftTriggerDelta(PlayerIndex index)
        {
            return gamePadStates[(int)index].Triggers.Left - previousGamePadStates[(int)index].Triggers.Left;
        }
        public float GetRightTriggerDelta(PlayerIndex index)
        {
            return gamePadStates[(int)index].Triggers.Right - previousGamePadStates[(int)index].Triggers.Right;
        }

        
        public bool IsGamePadButtonDown(PlayerIndex index, Buttons button)
        {
            return IsGamePadConnected(index) && gamePadStates[(int)index].IsButtonDown(button);
        }
        public bool WasGamePadButtonPressedThisFrame(PlayerIndex index, Buttons button)
        {
            // Requires the button down now, up at the previous Update, and the pad connected; a
            // held button returns false after its first frame.
            return IsGamePadConnected(index) && gamePadStates[(int)index].IsButtonDown(button) && !previousGamePadStates[(int)index].IsButtonDown(button);
        }
        public bool WasAnyGamePadButtonPressedThisFrame(Buttons button, out PlayerIndex index)
        {
            for (int i = 0; i < 4; i++)
            {
                // Pads are checked from One to Four, so when several press at once the lowest
                // index is reported.
                if (IsGamePadConnected((PlayerIndex)i) && gamePadStates[i].IsButtonDown(button) && !previousGamePadStates[i].IsButtonDown(button))
                {
                    index = (PlayerIndex)i;

                    return true;
                }
            }

            // With no press the out value is One, so callers must check the return value before
            // using it.
            index = PlayerIndex.One;

            return false;
        }
        public bool WasAnyGamePadButtonPressedThisFrame(Buttons button)
        {
            PlayerIndex index;
            return WasAnyGamePadButtonPressedThisFrame(button, out index);
        }
        public bool IsAnyGamePadButtonDown(Buttons button)
        {
            for (int i = 0; i < 4; i++)
            {
                if (IsGamePadConnected((PlayerIndex)i) && gamePadStates[i].IsButtonDown(button))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Keyboard
        public bool IsKeyDown(Keys key)
        {
            return currentKeyboardState.IsKeyDown(key);
        }
        public bool WasKeyPressedThisFrame(Keys key)
        {
            return currentKeyboardState.IsKeyDown(key) && !previousKeyboardState.IsKeyDown(key);
        }
        #endregion

        #region Mouse
        public bool IsLeftMouseDown()
        {
            return currentMouseState.LeftButton == ButtonState.Pressed;
        }
        public bool IsMiddleMouseDown()
        {
            return currentMouseState.MiddleButton == ButtonState.Pressed;
        }
        public bool IsRightMouseDown()
        {
            return currentMouseState.RightButton == ButtonState.Pressed;
        }
        public bool WasLeftMousePressedThisFrame()
        {
            // Pressed now and Released at the previous Update; holding the button yields true for
            // one frame only.
            return currentMouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released;
        }
        public bool WasMiddleMousePressedThisFrame()
        {
            return currentMouseState.MiddleButton == ButtonState.Pressed && previousMouseState.MiddleButton == ButtonState.Released;
        }
        public bool WasRightMousePressedThisFrame()
        {
            return currentMouseState.RightButton == ButtonState.Pressed && previousMouseState.RightButton == ButtonState.Released;
        }
        public Vector2 MousePosition
        {
            get { return new Vector2(currentMouseState.X, currentMouseState.Y); }
        }
        #endregion

        #region Utility
        /// <summary>
        /// Return a direction vector for the thumbstick.
        /// x: 0.0 is middle, 1.0 is east, -1.0 is west
        /// y: 0.0 is middle, 1.0 is south, -1.0 is North
        /// </summary>
        /// <param name="index">The player to check</param>
        /// <returns>Vector2.  Can be one of the options described above</returns>
        public Vector2 LeftStickCardinalDirection(PlayerIndex index)
        {
            Vector2 thumbstick = GetLeftThumbStick(index);
            Vector2 cardinalDirection = Vector2.Zero;
            // The axis with the larger magnitude wins, and a 0.1 dead zone applies: (0.5, -0.3)
            // gives (1, 0), (0.05, 0.02) gives zero, and equal magnitudes such as (0.7, 0.7) also
            // give zero.
            if (Math.Abs(thumbstick.X) > Math.Abs(thumbstick.Y))
            {
                if(thumbstick.X > 0.1)
                {
                    //moved right
                    cardinalDirection.X = 1;
                }
                else if (thumbstick.X < -0.1)
                {
                    //moved left
                    cardinalDirection.X = -1;
                }
            }
            else if(Math.Abs(thumbstick.Y) > Math.Abs(thumbstick.X))
            {
                // The stick reports up as positive Y, but the result uses screen-style Y, so up
                // maps to -1 and down to 1.
                if(thumbstick.Y > 0.1)
                {
                    //moved up
                    cardinalDirection.Y = -1;
                }
                else if(thumbstick.Y < -0.1)
                {
                    cardinalDirection.Y = 1;
                }
            }

            return cardinalDirection;
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Accesor for the singleton object
        /// </summary>
        public static InputHelper Instance
        {
            get
            {
                // The instance is created on first access and kept from then on; the constructor
                // is private, so this property is the only way to get one.
                if (instance == null)
                {
                    instance = new InputHelper();
                    return instance;
                }
                else
                {
                    return instance;
                }
            }
        }

        /// <summary>
        /// Controller and vibration help
        /// </summary>
        private const float startThrobVibration = 0.95f;
        private const float throbVibrationFalloff = 0.94f;
        /// <summary>
        /// A faded strength below this is treated as finished and reset to zero.
        /// </summary>
        private const float minVibration = 0.001f;
        /// <summary>
        /// Restarts the pad's rumble at 0.95 strength, replacing any fade in progress; Update does
        /// the sending and fading, and this call does nothing unless the vibration setting is 1.
        /// </summary>
        public void ThrobController(PlayerIndex controller)
        {
            if (BlockSlider.settings.vibration == 1)
            {
                leftMotorVibration[(int)controller] = startThrobVibration;
            }
        }
        #endregion

    }
}

/*
 * Holds one player's button states and axis values and answers queries about them. Buttons move
 * through six states. SetButton works out each change from the new up-or-down value, the previous
 * state, and the Updated and MultiButtonStateEnabled flags, so a press and a release in the same
 * frame can both show. Instances come from and go back to a shared ksObjectPool, and CleanUp
 * resets an instance before returning it. Setting CanDestroy to false makes both Use and CleanUp
 * do nothing.
 */
using System;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
    /// <summary>
    /// Contains the current input state of a player or AI owning an ksPlayerController.  Provides methods to query
    /// the current state of buttons and axes (via ksPlayerController.Input property and and inside ksPlayerController.OnProcessInput
    /// delegate).
    /// </summary>
    public class ksInput
    {
        /// <summary>
        /// REPRESSED and RERELEASED record a second change after PRESSED or RELEASED within one
        /// update. REPRESSED counts as down, pressed and released; RERELEASED counts as pressed and
        /// released but not down.
        /// </summary>
        internal enum State
        {
            UP = 0,
            DOWN = 1,
            PRESSED = 2,
            RELEASED = 3,
            REPRESSED = 4,
            RERELEASED = 5,
        }

        private bool m_isUsed;
        /// <summary>
        /// false makes Use and CleanUp return early, so the instance is never marked used or
        /// pooled.
        /// </summary>
        private bool m_canDestroy = true;
        private Dictionary<uint, State> m_buttonStates = new Dictionary<uint, State>();
        private Dictionary<uint, float> m_axes = new Dictionary<uint, float>();
        private bool m_multiButtonStateEnabled;
        private bool m_updated;

        internal bool CanDestroy
        {
            get { return m_canDestroy; }
            set { m_canDestroy = value; }
        }

        internal bool MultiButtonStateEnabled
        {
            get { return m_multiButtonStateEnabled; }
            set { m_multiButtonStateEnabled = value; }
        }

        internal bool Updated
        {
            get { return m_updated; }
            set { m_updated = value; }
        }

        /// <summary>
        /// Gets whether or not an input was used by a query.
        /// </summary>
        public bool IsUsed
        {
            get { return m_isUsed; }
        }

        /// <summary>
        /// Initializes an instance of ksInput.
        /// </summary>
        public ksInput()
        {
            m_buttonStates = new Dictionary<uint, State>();
            m_axes = new Dictionary<uint, float>();
        }

        /// <summary>
        /// Determines if a button is currently being held down.
        /// </summary>
        /// <param name="button">The button identifier.</param>
        /// <returns>True if the button is being held down.  False otherwise.</returns>
        public bool IsDown(uint button)
        {
            State state = GetState(button);
            return state == State.DOWN || state == State.PRESSED || state == State.REPRESSED;
        }

        /// <summary>
        /// Determines if a button was just pressed this frame, or, if multi-button states
        /// are enabled (which is only possible in certain inputs such as when listening
        /// to touch events), if a second button was pressed while multi-button state is enabled.
        /// </summary>
        /// <param name="button">The button identifier.</param>
        /// <returns>True if the button was just pressed this frame or a second time if multi-button states are enabled.
        /// False otherwise.</returns>
        public bool IsPressed(uint button)
        {
            State state = GetState(button);
            return state == State.PRESSED || state == State.REPRESSED || state == State.RERELEASED;
        }

        /// <summary>
        /// Determines if a button was just released this frame, or, if multi-button states
        /// are enabled (which is only possible in certain inputs such as when listening
        /// to touch events), if a second button was released while multi-button state is enabled.
        /// </summary>
        /// <param name="button">The button identifier.</param>
        /// <returns>True if the button was just released this frame or a second time if multi-button states are enabled.
        /// False otherwise.</returns>
        public bool IsReleased(uint button)
        {
            State state = GetState(button);
            return state == State.RELEASED || state == State.REPRESSED || state == State.RERELEASED;
        }

        /// <summary>
        /// Gets the value (-1, 1) of a specified axis.
        /// </summary>
        /// <param name="axis">The axis identifier.</param>
        /// <returns>The axis value for the frame.</returns>
        public float GetAxis(uint axis)
        {
            float value = 0f;

            // An axis that was never set reads as 0.
            if (!m_axes.TryGetValue(axis, out value))
                return 0f;

            return value;
        }

        /// <summary>
        /// Mark an input state as used.  This will result in any behavior
        /// related to ksPlayerController.Input property being invalidated
        /// since the state may be modified during query operations.
        /// </summary>
        public void Use()
        {
            if (!m_canDestroy)
                return;

            m_isUsed = true;
        }

        public void CleanUp()
        {
            // Nothing is reset or pooled when CanDestroy is false or the pool is full.
            if (!m_canDestroy || ksObjectPool<ksInput>.Instance.IsFull)
                return;

            // Cleared before Return, so the pooled instance keeps no state from its last use;
            // CanDestroy is not reset.
            m_buttonStates.Clear();
            m_axes.Clear();
            m_isUsed = false;
            m_updated = false;
            m_multiButtonStateEnabled = false;

            ksObjectPool<ksInput>.Instance.Return(this);
        }

        internal ksInput Clone()
        {
            // Only button states and axis values are copied; IsUsed, Updated and
            // MultiButtonStateEnabled are not set on the copy.
            ksInput input = ksObjectPool<ksInput>.Instance.Fetch();

            foreach (KeyValuePair<uint,State> state in m_buttonStates)
                input.SetState(state.Key, state.Value);

            foreach (KeyValuePair<uint, float> axis in m_axes)
                input.SetAxis(axis.Key, axis.Value);

            return input;
        }

        internal State GetState(uint button)
        {
            State state;
            if (!m_buttonStates.TryGetValue(button, out state))
                return State.UP;

            return state;
        }

        internal bool SetButton(uint button, bool down)
        {
            State state = GetState(button);

            // While Updated is set, a button in any transition state has already changed this
            // frame. A further change is kept only with multi-button state enabled; otherwise
            // nothing changes and false is returned.
            if (m_updated && state != State.DOWN && state != State.UP )
            {
                if (!m_multiButtonStateEnabled)
                    return false;

                if ( down )
                {
                    // PRESSED stays PRESSED, while RELEASED, REPRESSED or RERELEASED becomes
                    // REPRESSED.
                    if ( state != State.PRESSED )
                        m_buttonStates[button] = State.REPRESSED;
                }
                else
                {
                    //the button was released again after its state already changed this frame,
                    //so transition to rereleased.
                    if ( state != State.RELEASED )
                        m_buttonStates[button] = State.RERELEASED;                    
                }
            }
            else
            {
                // Normal transitions: UP goes to PRESSED on down, and PRESSED, REPRESSED or DOWN
                // go to DOWN while held. On release, a down state goes to RELEASED and RELEASED
                // then goes to UP. Example: UP with down true gives PRESSED and returns true.
                bool wasDown = ((state == State.DOWN || state == State.PRESSED || state == State.REPRESSED));
                if (down)
                    m_buttonStates[button] = wasDown ? State.DOWN : State.PRESSED;
                else
                    m_buttonStates[button] = wasDown ? State.RELEASED : State.UP;
            }

            // True only when the stored state differs from the state read at the start.
            return (state != m_buttonStates[button]);
        }

        internal bool SetAxis(uint axis, float value)
        {
            // NaN is mapped to 0 before clamping, because Math.Max and Math.Min would pass NaN
            // through unchanged.
            if (float.IsNaN(value))
                value = 0;

            // Example: 1.7 clamps to 1, and -3 clamps to -1.
            value = Math.Max(-1f, value);
            value = Math.Min(1f, value);

            float oldValue = GetAxis(axis);
            m_axes[axis] = value;
            // Compared with the old value, or 0 for an unset axis, so setting a new axis to 0
            // stores it but returns false.
            return (oldValue != value);
        }

        internal void SetState(uint button, State state)
        {
            // Bypasses the transition rules and stores the state as given; Clone uses it to copy
            // states exactly.
            m_buttonStates[button] = state;
        }
    }
}

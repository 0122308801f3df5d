/*
 * Reference-counts registrations of buttons, axes and controller types, and keeps the registered
 * buttons and axes in ascending lists. RegisterButtons and RegisterAxes either add or decrement,
 * depending on the m_registering flag. RegisterController and UnregisterController set that flag
 * before calling the controller's RegisterInputs with this registrar. Calls made back into those
 * methods from there count up when a type first appears and down when its last controller leaves.
 * RecordControllers takes a snapshot that CheckControllersDirty later compares against.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALSANO.Reactor
{
    /// <summary>
    /// A registrar that keeps track of all buttons, axes, and controllers that have been registered with it, provides sorted lists for others
    /// to refer to, and reference counts all registrations.  When a button or axis is registered, its reference
    /// count is increased.  When unregistered, its reference count is decremented.  When the reference count hits zero, the button
    /// or axis is removed.
    /// <para>
    /// Controllers are reference counted by type. The first registration of a controller type registers its inputs, and when
    /// the reference count of that type hits zero, its inputs are unregistered and the type is removed.
    /// </para>
    /// </summary>
    public class ksInputRegistrar
    {
        private Dictionary<uint, int> m_buttonCounts = new Dictionary<uint, int>();
        private Dictionary<uint, int> m_axisCounts = new Dictionary<uint, int>();
        private Dictionary<uint, int> m_controllerCounts = new Dictionary<uint, int>();
        /// <summary>
        /// Snapshot written by RecordControllers; starts empty.
        /// </summary>
        private uint[] m_reportedControllers = new uint[0];
        private List<uint> m_buttons = new List<uint>();
        private List<uint> m_axes = new List<uint>();
        private List<uint> m_controllers = new List<uint>();
        private bool m_stateDirty = false;
        /// <summary>
        /// Starts true and keeps whatever RegisterController or UnregisterController last set, so
        /// direct calls to RegisterButtons or RegisterAxes follow that mode.
        /// </summary>
        private bool m_registering = true;
        private int m_numReportedControllers;

        internal List<uint> Buttons
        {
            get { return m_buttons; }
        }

        internal List<uint> Axes
        {
            get { return m_axes; }
        }

        internal List<uint> Controllers
        {
            get { return m_controllers; }
        }

        internal bool StateDirty
        {
            get { return m_stateDirty; }
            set { m_stateDirty = value; }
        }

        /// <summary>
        /// The number of controllers as of the last time the controllers were recorded.
        /// </summary>
        internal int NumReportedControllers
        {
            get { return m_numReportedControllers; }
        }
        
        /// <summary>
        /// Constructs an instance of an input registrar.
        /// </summary>
        internal ksInputRegistrar()
        {

        }

        /// <summary>
        /// Registers one or more buttons such that it is considered by
        /// query operations.
        /// </summary>
        /// <param name="buttons">The buttons to register.</param>
        public void RegisterButtons(params uint[] buttons)
        {
            foreach (uint button in buttons)
            {
                // An unknown button is added with count 1 when registering and ignored when
                // unregistering.
                if (!m_buttonCounts.ContainsKey(button))
                {
                    if (m_registering )
                        AddButton(button);
                }
                else
                {
                    if (m_registering)
                    {
                        m_buttonCounts[button] += 1;
                    }
                    else
                    {
                        // Example: button 7 registered by two controller types has count 2. The
                        // first unregistration leaves 1; the second reaches 0 and removes the
                        // button from both the counts and the sorted list.
                        m_buttonCounts[button] -= 1;
                        if (m_buttonCounts[button] <= 0)
                        {
                            m_buttonCounts.Remove(button);
                            RemoveButton(button);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers one or more axes such that it is considered by
        /// query operations.
        /// </summary>
        /// <param name="axes">The axes to register.</param>
        public void RegisterAxes(params uint[] axes)
        {
            foreach (uint axis in axes)
            {
                if (!m_axisCounts.ContainsKey(axis))
                {
                    if (m_registering )
                        AddAxis(axis);
                }
                else
                {
                    if (m_registering)
                    {
                        m_axisCounts[axis] += 1;
                    }
                    else
                    {
                        // RemoveAxis drops the count entry and the list entry together.
                        m_axisCounts[axis] -= 1;
                        if (m_axisCounts[axis] <= 0)
                        {
                            RemoveAxis(axis);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers a controller such that its inputs are considered 
        /// by query operations.
        /// </summary>
        /// <param name="controller">The controller to register.</param>
        internal void RegisterController(ksPlayerController controller)
        {
            // Counting is per type, so a second controller of the same type only raises the count
            // and does not register its inputs again.
            uint controllerType = controller.Type;

            //already registered before
            if ( m_controllerCounts.ContainsKey(controllerType) )
            {
                m_controllerCounts[controllerType] += 1;
            }
            else
            {
                m_controllerCounts[controllerType] = 1;
                m_controllers.Add(controllerType);
                // Set before RegisterInputs, so registration calls made from there add inputs.
                m_registering = true;
                controller.RegisterInputs(this);
            }
        }

        /// <summary>
        /// Unregisters a controller such that its inputs are no longer considered
        /// by query operations.
        /// </summary>
        /// <param name="controller">The controller to unregister.</param>
        internal void UnregisterController(ksPlayerController controller)
        {
            uint controllerType = controller.Type;

            // An unknown type, including one dropped by Clear, is ignored.
            if ( !m_controllerCounts.ContainsKey(controllerType) )
            {
                return;
            }

            //reduce the reference count.
            m_controllerCounts[controllerType] -= 1;

            //once the reference count hits zero, unregister
            //that controller and its inputs.
            if (m_controllerCounts[controllerType] <= 0)
            {
                m_controllerCounts.Remove(controllerType);
                m_controllers.Remove(controllerType);
                // With the flag false, the same RegisterInputs call decrements the counts instead;
                // the controller passed in stands for its whole type.
                m_registering = false;
                controller.RegisterInputs(this);
            }
        }

        /// <summary>
        /// Determine if the set of registered controllers has changed since the controllers were last recorded.
        /// </summary>
        /// <returns>True if dirty, false otherwise.</returns>
        internal bool CheckControllersDirty()
        {
            // A type appears at most once in m_controllers, so a length difference alone shows a
            // change. With equal lengths, a recorded type that is no longer counted means one type
            // was swapped for another. Example: recorded [1, 2] against current [1, 3] is dirty
            // because 2 is gone.
            if (m_reportedControllers.Length != m_controllers.Count)
                return true;

            foreach (uint type in m_reportedControllers)
            {
                if (!m_controllerCounts.ContainsKey(type))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Record a snapshot of the currently registered controller types.
        /// </summary>
        internal void RecordControllers()
        {
            // ToArray copies the list, so later changes to m_controllers do not alter the
            // snapshot.
            m_reportedControllers = m_controllers.ToArray();
            m_numReportedControllers = m_reportedControllers.Length;
        }

        /// <summary>
        /// Totally clear out all registration data permanently, including the inputs.
        /// One consequence of this behavior is controllers unregistering will not be able
        /// to unregister since their types will no longer be stored.
        /// </summary>
        internal void Clear()
        {
            // m_numReportedControllers and m_registering keep their current values.
            m_buttonCounts.Clear();
            m_axisCounts.Clear();
            m_controllerCounts.Clear();
            m_buttons.Clear();
            m_axes.Clear();
            m_controllers.Clear();
            m_reportedControllers = new uint[0];
            m_stateDirty = false;
        }

        internal bool IsButtonRegistered(uint button)
        {
            return m_buttonCounts.ContainsKey(button);
        }

        internal bool IsAxisRegistered(uint axis)
        {
            return m_axisCounts.ContainsKey(axis);
        }

        internal bool IsControllerRegistered(uint controller)
        {
            return m_controllerCounts.ContainsKey(controller);
        }

        /// <summary>
        /// Adds a button to the set of registered buttons.
        /// </summary>
        /// <param name="button">The button to add.</param>
        private void AddButton(uint button)
        {
            m_buttonCounts[button] = 1;

            // Linear insertion keeps m_buttons ascending. Adding 6 to [2, 5, 9] inserts it before
            // 9, giving [2, 5, 6, 9]; a value larger than all is appended.
            for (int i = 0; i < m_buttons.Count; ++i)
            {
                if ( button < m_buttons[i] )
                {
                    m_buttons.Insert(i, button);
                    return;
                }
            }

            m_buttons.Add(button);
        }

        /// <summary>
        /// Removes a button from the set of registered buttons.
        /// </summary>
        /// <param name="button">The button to remove.</param>
        private void RemoveButton(uint button)
        {
            // Removes both the count entry and the list entry, so the two stay in step.
            m_buttonCounts.Remove(button);
            m_buttons.Remove(button);
        }

        /// <summary>
        /// Adds an axis to the set of registered axes.
        /// </summary>
        /// <param name="axis">The axis to add.</param>
        private void AddAxis(uint axis)
        {
            m_axisCounts[axis] = 1;

            // Same ordered insertion as AddButton, applied to axes.
            for (int i = 0; i < m_axes.Count; ++i)
            {
                if (axis < m_axes[i])
                {
                    m_axes.Insert(i, axis);
                    return;
                }
            }

            m_axes.Add(axis);
        }

        /// <summary>
        /// Removes an axis from the set of registered axes.
        /// </summary>
        /// <param name="axis">The axis to remove.</param>
        private void RemoveAxis(uint axis)
        {
            m_axisCounts.Remove(axis);
            m_axes.Remove(axis);
        }
    }
}

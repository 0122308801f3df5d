using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// A utility class to marshall input to input registrars
    /// </summary>
    public class ksInputMarshaller
    {
        internal ksInputMarshaller()
        {
        }

        // List of registered registrars and the input method to set them
        private List<KeyValuePair<ksInputRegistrar, ksInput>> m_registrars = new List<KeyValuePair<ksInputRegistrar, ksInput>>();

        /// <summary>
        /// Removing first keeps at most one entry per registrar, so re-adding only swaps its input.
        /// Its dirty flag is cleared so the new input starts from a clean state.
        /// </summary>
        internal void AddRegistrar(ksInputRegistrar registrar, ksInput input)
        {
            RemoveRegistrar(registrar);
            registrar.StateDirty = false;
            m_registrars.Add(new KeyValuePair<ksInputRegistrar, ksInput>(registrar, input));
        }

        internal void RemoveRegistrar(ksInputRegistrar registrar)
        {
            // Stops at the first match, which is enough because AddRegistrar never stores a
            // registrar twice. An unknown registrar is ignored.
            for (int i = 0; i < m_registrars.Count; ++i)
            {
                if (m_registrars[i].Key == registrar)
                {
                    m_registrars.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Set the state of a button for all of the registrars
        /// </summary>
        /// <param name="button">Button ID to alter</param>
        /// <param name="down">Whether the button is up or down</param>
        public void SetButton(uint button, bool down)
        {
            // Every registrar's input is updated even when that registrar has not registered the
            // button, but only registered buttons mark it dirty.
            foreach (KeyValuePair<ksInputRegistrar, ksInput> pair in m_registrars)
            {
                // If the state has changed and the controller registered for that button, update the state
                if (pair.Value.SetButton(button, down) && pair.Key.IsButtonRegistered(button))
                {
                    // Only ever set here, never cleared, so a later unchanged call cannot undo an
                    // earlier change.
                    pair.Key.StateDirty = true;
                }
            }
        }

        /// <summary>
        /// Set the state of an axis for all of the registrars
        /// </summary>
        /// <param name="axis">Axis ID to alter</param>
        /// <param name="value">New position of the axis</param>
        public void SetAxis(uint axis, float value)
        {
            // Same rule as SetButton: every input is updated, and only a registered axis marks its
            // registrar dirty.
            foreach (KeyValuePair<ksInputRegistrar, ksInput> pair in m_registrars)
            {
                // If the state has changed and the controller registered for that axis, update the state
                if (pair.Value.SetAxis(axis, value) && pair.Key.IsAxisRegistered(axis))
                {
                    pair.Key.StateDirty = true;
                }
            }
        }
    }
}

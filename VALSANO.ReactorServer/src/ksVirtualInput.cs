/*
 * Overlays scripted button and axis values on a wrapped ksInput. Values set through SetButton and
 * SetAxis win when queried, and ids never set fall back to the wrapped input. ApplyInputs copies
 * every override into the wrapped input.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor.Server
{
  public class ksVirtualInput
  {
    #region Class Members
    private ksInput m_input = null;
    #endregion Class Members

    #region Class Members
    private Dictionary<uint, bool> m_buttons = new Dictionary<uint, bool>();
    private Dictionary<uint, float> m_axes = new Dictionary<uint, float>();
    #endregion Class Members

    #region Big 3
    public ksVirtualInput(ksInput input)
    {
      m_input = input;
    }
    #endregion Big 3

    #region Class Methods
    public void SetButton(uint buttonId, bool isDown)
    {
      m_buttons[buttonId] = isDown;
    }

    public void SetAxis(uint axisId, float value)
    {
      m_axes[axisId] = value;
    }

    /// <summary>
    /// For an overridden button, pressed means the override is down while the wrapped input still
    /// reports it up. For example, after SetButton(3, true), IsPressed(3) is true while
    /// m_input.IsDown(3) is false.
    /// </summary>
    public bool IsPressed(uint buttonId)
    {
      if (m_buttons.ContainsKey(buttonId))
      {
        return m_buttons[buttonId] && !m_input.IsDown(buttonId);
      }
      else
      {
        return m_input.IsPressed(buttonId);
      }
    }

    public bool IsDown(uint buttonId)
    {
      if (m_buttons.ContainsKey(buttonId))
      {
        return m_buttons[buttonId];
      }
      else
      {
        return m_input.IsDown(buttonId);
      }
    }

    /// <summary>
    /// This mirrors IsPressed: the override is up while the wrapped input still reports the button
    /// down.
    /// </summary>
    public bool IsReleased(uint buttonId)
    {
      if (m_buttons.ContainsKey(buttonId))
      {
        return !m_buttons[buttonId] && m_input.IsDown(buttonId);
      }
      else
      {
        return m_input.IsReleased(buttonId);
      }
    }

    public float GetAxis(uint axisId)
    {
      if (m_axes.ContainsKey(axisId))
      {
        return m_axes[axisId];
      }
      else
      {
        return m_input.GetAxis(axisId);
      }
    }

    /// <summary>
    /// Does nothing when built with a null input. Overrides are never removed, so each call pushes
    /// all of them again.
    /// </summary>
    internal void ApplyInputs()
    {
      if (m_input != null)
      {
        foreach (var button in m_buttons)
        {
          m_input.SetButton(button.Key, button.Value);
        }

        foreach (var axis in m_axes)
        {
          m_input.SetAxis(axis.Key, axis.Value);
        }
      }
    }
    #endregion Class Methods
  }
}

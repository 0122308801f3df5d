using System;
using System.Reflection;
using UnityEngine;
using VALSANO.Reactor;

namespace VALSANO.Unity.Editor
{
    /// <summary>
    /// Default menu class that requires authentication
    /// </summary>
    public class ksAuthenticatedMenu : ScriptableObject, ksIMenu
    {
        /// <summary>
        /// If true, the menu will be closed when it's Window is.
        /// </summary>
        public bool DestroyOnClose
        {
            get { return true; }
        }

        public virtual Texture Icon
        {
            get { return null; }
        }

        /// <summary>
        /// Sets the login menu to use when login is required
        /// </summary>
        /// <param name="loginMenuType">The login menu class type</param>
        protected void SetLoginMenu(Type loginMenuType)
        {
            if (loginMenuType == null)
            {
                throw new ArgumentNullException("AuthenticatedMenu requires a non-null login menu reference");
            }

            // The stored type is ksBaseLoginMenu<loginMenuType>, whose static Instance property
            // Draw reads by reflection.
            m_loginMenuType = typeof(ksBaseLoginMenu<>).MakeGenericType(loginMenuType);
        }

        /// <summary>
        /// Draws the login view if the user is not logged in.
        /// </summary>
        public void Draw(ksWindow window)
        {
            // The switch to the login menu happens only during the Layout event, so the control
            // layout stays consistent between Layout and Repaint within one frame.
            if (Event.current.type == EventType.Layout && !ksEditorWebService.IsLoggedIn)
            {
                if (m_loginMenuType == null)
                {
                    ksLog.Warning(this, "AuthenticatedMenu requires a non - null login menu reference");
                    return;
                }

                // Replaces the window's menu with the login singleton and draws it right away so
                // this frame does not render empty.
                window.Menu = m_loginMenuType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetGetMethod().Invoke(null, null) as ksIMenu;
                window.Menu.Draw(window);
            }
            else
            {
                OnDraw(window);
            }
        }

        /// <summary>
        /// Called when the window is closed.
        /// </summary>
        public virtual void OnClose(ksWindow window) { }

        /// <summary>
        /// Called when the window is opened.
        /// </summary>
        public virtual void OnOpen(ksWindow window) { }

        /// <summary>
        /// Called when the window is drawn and user is authenticated.
        /// </summary>
        /// <param name="window">Window used to draw to.</param>
        public virtual void OnDraw(ksWindow window) { }

        private Type m_loginMenuType;   // The type of the login menu to default to
    }
}

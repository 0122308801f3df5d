using UnityEditor;
using UnityEngine;
using VALSANO.Reactor;

namespace VALSANO.Unity.Editor
{
    /// <summary>
    /// Login menu for Unity Editor web services
    /// </summary>
    public abstract class ksBaseLoginMenu<T> : ScriptableObject where T : ScriptableObject, ksIMenu
    {
        /// <summary>
        /// The url of the web console to use for registration and password reset
        /// </summary>
        protected abstract string ConsoleURL { get; }

        /// <summary>
        /// Performs the login
        /// </summary>
        protected abstract void Login();

        /// <summary>
        /// Gets the next menu to use after logging in
        /// </summary>
        /// <param name="window">The window the menu is attached to</param>
        /// <returns>The next menu to use</returns>
        protected abstract ksAuthenticatedMenu GetNextMenu(ksWindow window);

        /// <summary>
        /// Gets a singleton instance
        /// </summary>
        public static T Instance
        {
            get
            {
                if (m_instance == null)
                {
                    // CreateInstance triggers OnEnable, which assigns m_instance itself; the
                    // assignment here then sets the same object again.
                    m_instance = CreateInstance<T>();
                }

                return m_instance;
            }
        }

        void OnEnable()
        {
            if (m_instance == null)
            {
                // HideAndDontSave keeps the singleton out of the scene and from being unloaded or
                // saved with assets.
                hideFlags = HideFlags.HideAndDontSave;
                m_instance = this as T;
            }
            else
            {
                ksLog.Warning(this, "Destroying " + typeof(T) + " because a singleton instance already exists.");
                // Any second instance is destroyed immediately so only one login menu exists per
                // type.
                DestroyImmediate(this);
            }
        }

        /// <summary>
        /// Called when the window is opened.
        /// </summary>
        /// <param name="window">The menu's parent window.</param>
        public void OnOpen(ksWindow window)
        {
            m_window = window;
            m_email = ksEditorWebService.Email;
        }

        /// <summary>
        /// Called when the window is closed.
        /// </summary>
        /// <param name="window">The menu's parent window.</param>
		public void OnClose(ksWindow window)
        {
            m_window = null;
            // The password is cleared when the window closes so it is not kept in memory between
            // openings.
            m_password = "";
        }

        /// <summary>
        /// If true, the menu will be closed when it's Window is.
        /// </summary>
        public bool DestroyOnClose
        {
            get { return true; }
        }

        /// <summary>
        /// Draws the login view, processes the layout event callback for the GUI layout
        /// and asks the contained GUIStacks to draw
        /// </summary>
        /// <param name="window">The window to enable this view on</param>
        public void Draw(ksWindow window)
        {
            if (m_window == null)
            {
                m_window = window;
            }

			// When already logged in, CheckLayout has swapped to the next menu and drawn it, so
			// this menu must draw nothing more.
			if (!CheckLayout(window))
			{
				return;
			}

            if (m_consoleUrl == null)
            {
                m_consoleUrl = ConsoleURL;
            }

            EditorGUILayout.Space();
            GUIStyle titleStyle = new GUIStyle(EditorStyles.label);
            titleStyle.fontSize = TITLE_FONT_SIZE;
            titleStyle.alignment = TextAnchor.MiddleCenter;
            Rect rect = EditorGUILayout.GetControlRect(false, TITLE_HEIGHT);
            EditorGUI.LabelField(rect, "Login", titleStyle);
            EditorGUI.BeginDisabledGroup(ksEditorWebService.IsLoggingIn);

            rect = EditorGUILayout.GetControlRect(false, HEIGHT);
            // Centers a fixed 200-pixel-wide column in the available row.
            rect.x = rect.x + (rect.width - WIDTH) / 2f;
            rect.width = WIDTH;
            m_email = ksStyle.TextField(rect, m_email, "Email");

            rect.y += (HEIGHT + 4);
            DrawPasswordField(rect);

            rect.y += (HEIGHT + 8);
            bool pressed = ksStyle.Button(rect, "Login", MouseCursor.Link) ||
                (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return);

            if (!string.IsNullOrEmpty(m_consoleUrl))
            {
                rect.y += (HEIGHT + 8);
                // With rect.width already equal to WIDTH this shifts by zero, so the links line up
                // with the fields.
                rect.x -= WIDTH - rect.width;
                ksStyle.Link(new Vector2(rect.x, rect.y), "Register", m_consoleUrl + "/ksauthentication/login?register=1");
                rect.y += HEIGHT;
                ksStyle.Link(new Vector2(rect.x, rect.y), "Forgot Password", m_consoleUrl + "/ksauthentication/login?forgotpassword=1");
            }

            if (pressed)
            {
                m_message = "";
                m_messageType = MessageType.None;

                if (string.IsNullOrEmpty(m_email))
                {
                    m_message = "Missing email address. ";
                    m_messageType = MessageType.Warning;
                }
                else if (string.IsNullOrEmpty(m_password))
                {
                    m_message += "Missing password. ";
                    m_messageType = MessageType.Warning;
                }
                else if (!ksEditorWebService.IsLoggingIn)
                {
                    m_message += "Logging in... ";
                    m_messageType = MessageType.Info;
                    EditorGUI.FocusTextInControl(null);

                    Login();
                }

                // Assumes m_window was set by OnOpen or earlier in this Draw.
                m_window.Repaint();
            }

            EditorGUI.EndDisabledGroup();

            // Shows the message captured at the last Layout event, not m_message, so the help box
            // does not appear or vanish between Layout and Repaint.
            if (!string.IsNullOrEmpty(m_GUIMessage))
            {
                Rect helpBoxRect = EditorGUILayout.GetControlRect(true, HELP_BOX_HEIGHT);
                // The help box rect is reserved by layout but repositioned just below the last
                // drawn control.
                helpBoxRect.y = rect.y + HEIGHT + VERTICAL_SPACE;
                EditorGUI.HelpBox(helpBoxRect, m_GUIMessage, m_GUIMessageType);
            }
        }

        /// <summary>
        /// Draws the password field
        /// </summary>
        /// <param name="rect">The position to draw to</param>
        protected virtual void DrawPasswordField(Rect rect)
        {
            m_password = ksStyle.PasswordField(rect, m_password, "Password");
        }

		/// <summary>
		/// Checks the current state of the login to see if we should display the login menu, or go to the next step in login
		/// </summary>
		/// <param name="window">The menu's parent window.</param>
		/// <returns>is the draw layout handled</returns>
		private bool CheckLayout(ksWindow window)
		{
			if (Event.current.type == EventType.Layout)
			{
                if (ksEditorWebService.IsLoggedIn)
				{
                    window.Menu = GetNextMenu(window);
					window.Menu.Draw(window);
					return false;
				}
				else
				{
					// The message shown is copied only during Layout so both layout passes of one
					// frame see the same text.
					m_GUIMessage = m_message;
					m_GUIMessageType = m_messageType;
				}
			}

			return true;
		}

        /// <summary>
        /// Called when a login attempt completes
        /// </summary>
        /// <param name="response">The response</param>
        /// <param name="error">Any error that occurred</param>
        protected void OnLogin(ksJSON response, string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                m_message = error;
                m_messageType = MessageType.Error;
            }
            else
            {
                // On success the password is wiped and the message cleared; the next Layout then
                // moves on through GetNextMenu.
                m_password = "";
                m_message = null;
                m_messageType = MessageType.None;
            }

            if (m_window != null)
            {
                m_window.Repaint();
            }
        }

        private const float WIDTH = 200f;
        private const float HEIGHT = 18f;
        private const float VERTICAL_SPACE = 4f;
        private const float VERTICAL_BIG_SPACE = 8f;
        private const float CHECK_BOX_WIDTH = 13f;
        private const float REGISTER_LINK_WIDTH = 51f;
        private const float FORGOT_PASSWORD_LINK_WIDTH = 98f;

        protected string m_email = "";
        protected string m_password = "";
        protected ksWindow m_window;
        protected string m_consoleUrl;
        private string m_message = "";

        private const float HELP_BOX_HEIGHT = 38f;

        private const int TITLE_FONT_SIZE = 18;
        private const float TITLE_HEIGHT = 24f;
        private const float TITLE_WIDTH = 60f;

        private MessageType m_messageType = MessageType.None;
        private string m_GUIMessage;
        private MessageType m_GUIMessageType = MessageType.None;

        private static T m_instance;
    }
}

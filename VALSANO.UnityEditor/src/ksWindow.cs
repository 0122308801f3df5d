/*
 * Hosts ksIMenu content in editor windows keyed by a non-zero uint id, with one registered window
 * per id. Static maps hold the live windows, the menu types registered through SetMenuType for
 * creating menus when needed, and menus kept aside while a window is rebuilt for a maximize or a
 * layout reload. The id and the menu object are serialized, so OnEnable can restore the menu after
 * a reload and defer its OnOpen to the next OnGUI. OnDestroy either keeps the menu for reuse or
 * destroys it according to DestroyOnClose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEditor;
using UnityEngine;

namespace VALSANO.Unity.Editor
{
    public class ksWindow : EditorWindow
    {
        public delegate void CreateCallback(ksWindow window);

        public enum WindowStyle
        {
            DEFAULT,
            UTILITY
        }

        /// <summary>
        /// Known window ids. Id 0 means no window, and Find and Open return null for it.
        /// </summary>
        public const int SCENE_FUSION_MAIN = 1;
        public const int SCENE_FUSION_FEEDBACK = 2;
        public const int SCENE_FUSION_SPLASHSCREEN = 3;
        public const int REACTOR_PUBLISH = 100;
        public const int REACTOR_SERVERS = 101;
        public const int REACTOR_CONSOLE = 102;

        /// <summary>
        /// Live windows by id. Entries are added by Open and OnEnable and removed in OnDestroy.
        /// </summary>
        static Dictionary<uint, ksWindow> m_windows = new Dictionary<uint, ksWindow>();
        //Stores menus loaded during recompile
        static Dictionary<uint, ksIMenu> m_menus = new Dictionary<uint, ksIMenu>();
        //Registers menu types
        static Dictionary<uint, Type> m_menuTypes = new Dictionary<uint, Type>();

        [SerializeField]
        private uint m_id;
        private bool m_clearFocus;
        private bool m_callOnOpen;

        /// <summary>
        /// Reflected WindowLayout.GetMaximizedWindow, looked up once. Its result tells whether a
        /// window is currently maximized.
        /// </summary>
        static ksReflectionObject m_getMaximizedWindowMethod;

        ksIMenu m_menu;

        [SerializeField]
        ScriptableObject m_menuObject;

        static ksWindow()
        {
            m_getMaximizedWindowMethod = new ksReflectionObject(typeof(EditorWindow).Assembly, "UnityEditor.WindowLayout").GetMethod("GetMaximizedWindow");
        }

        /// <summary>
        /// Registering before Find, Open or OnEnable lets those create the menu automatically.
        /// Registering again replaces the type.
        /// </summary>
        public static void SetMenuType(uint windowId, Type menuType)
        {
            m_menuTypes[windowId] = menuType;
        }

        public static ksWindow Find(uint id)
        {
            if (id == 0)
                return null;

            ksWindow window;
            // A window that exists but has no menu gets one created from its registered type,
            // which runs OnOpen through the Menu setter.
            if (m_windows.TryGetValue(id, out window) && window != null && window.Menu == null)
            {
                Type type;
                if (m_menuTypes.TryGetValue(id, out type))
                {
                    window.Menu = ScriptableObject.CreateInstance(type) as ksIMenu;
                }
            }

            return window;
        }

        public static ksWindow Open(uint id, CreateCallback onCreate = null, WindowStyle style = WindowStyle.DEFAULT, bool focus = true)
        {
            if (id == 0)
                return null;

            ksWindow window = Find(id);

            // Only a newly created window is registered and passed to onCreate. An existing one is
            // just shown again and, if asked, focused.
            if (window == null)
            {
                window = CreateInstance<ksWindow>();
                window.Id = id;

                m_windows[id] = window;

                if (onCreate != null)
                    onCreate(window);
            }

            if (style == WindowStyle.UTILITY)
                window.ShowUtility();
            else
                window.Show();

            if (focus)
                window.Focus();

            return window;
        }

        public uint Id { get { return m_id; } private set { m_id = value; } }
        public ksIMenu Menu
        {
            get
            {
                return m_menu;
            }

            // Assigning the current menu does nothing. Otherwise the old menu is closed and, if
            // DestroyOnClose is set, destroyed. The new menu is mirrored into the serialized
            // m_menuObject, gets the title icon, and receives OnOpen at once.
            set
            {
                if (m_menu != value)
                {
                    if (m_menu != null)
                    {
                        m_menu.OnClose(this);

                        if (m_menu.DestroyOnClose && m_menuObject != null)
                            DestroyImmediate(m_menuObject);
                    }

                    m_menu = value;
                    m_menuObject = m_menu as ScriptableObject;

                    if (m_menu != null)
                    {
                        if (m_menu.Icon != null)
                            titleContent.image = m_menu.Icon;

                        m_menu.OnOpen(this);
                    }
                }
            }
        }

        private void OnEnable()
        {
            //Close this copy of the window if there is already one with the same id
            if (m_id != 0)
            {
                ksWindow window;
                if (m_windows.TryGetValue(m_id, out window))
                {
                    m_id = 0;
                    m_menuObject = null;

                    if (window != (ksWindow)m_getMaximizedWindowMethod.Invoke())
                        Close();

                    return;
                }
                else
                {
                    m_windows[m_id] = this;
                }
            }

            // Restores the menu from the serialized object first, then from a menu kept aside, and
            // otherwise creates one from the registered type. The first two defer OnOpen to the
            // next OnGUI; the last calls it now through the setter.
            m_menu = m_menuObject as ksIMenu;
            if (m_menu != null)
            {
                m_callOnOpen = true;
                Repaint();
            }
            else if (m_menus.TryGetValue(m_id, out m_menu))//Check if it has been loaded from the re-compile
            {
                m_menuObject = m_menu as ScriptableObject;
                m_callOnOpen = true;
                Repaint();
            }
            else
            {
                Type menuType = null;
                if (m_menuTypes.TryGetValue(m_id, out menuType))
                {
                    Menu = ScriptableObject.CreateInstance(menuType) as ksIMenu;
                }
            }

            // Removes the kept-aside entry so each one is reused only once.
            m_menus.Remove(m_id);

            if (m_menu != null && m_menu.Icon != null)
                titleContent.image = m_menu.Icon;
        }

        private void OnDestroy()
        {
            if (m_menu != null)
            {
                // Looks for LoadWindowLayout on the call stack to tell whether the layout is being
                // reloaded.
                m_menu.OnClose(this);
                bool compiling = false;
                var stackFrames = new StackTrace().GetFrames();
                foreach (var frame in stackFrames)
                {
                    if (frame.GetMethod().Name == "LoadWindowLayout")
                    {
                        compiling = true;
                        break;
                    }
                }

                // If the window destruction is a result of a maximized window or a layout reload, keep the menu instance
                if (m_getMaximizedWindowMethod.Invoke() != null || compiling)
                {
                    m_menus[m_id] = m_menu;
                }
                else if (m_menu.DestroyOnClose && m_menuObject != null)
                {
                    DestroyImmediate(m_menuObject);
                }
            }

            // Unregisters the id so a later Open or OnEnable can claim it.
            m_windows.Remove(m_id);
        }

        private void OnGUI()
        {
            // Fires a pending OnOpen once, before the first Draw after a restore.
            if (m_callOnOpen)
            {
                m_callOnOpen = false;
                if (m_menu != null)
                    m_menu.OnOpen(this);
            }

            // Focus is cleared on the first GUI pass after the window gains focus, so no control
            // keeps stale keyboard focus.
            if (m_clearFocus)
            {
                GUI.FocusControl("");
                m_clearFocus = false;
            }

            if (m_menu != null)
                m_menu.Draw(this);
        }

        private void OnFocus()
        {
            m_clearFocus = true;
        }
    }
}

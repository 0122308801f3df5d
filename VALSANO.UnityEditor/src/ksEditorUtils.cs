using System;
using System.Linq;
using System.Reflection;
using UnityEditor;
using UnityEditorInternal;
using UnityEngine;
using VALSANO.Reactor;

namespace VALSANO.Unity.Editor
{
    /// <summary>
    /// Provides useful Unity Editor utility methods
    /// </summary>
    public class ksEditorUtils
    {
        /// <summary>
        /// Returns true if Unity Editor is in focus
        /// </summary>
        public static bool IsUnityFocused
        {
            get { return InternalEditorUtility.isApplicationActive; }
        }

        /// <summary>
        /// Focuses on the Unity Editor inspector window. Opens a new one if not found.
        /// </summary>
        public static void FocusInspectorWindow()
        {
            if (m_inspectorWindow == null)
            {
                // Opens a window if none was cached, unlike RefreshInspectorWindow, which only
                // looks for an existing one.
                m_inspectorWindow = OpenWindow("InspectorWindow");

                if (m_inspectorWindow == null)
                {
                    return;
                }
            }

            m_inspectorWindow.Focus();
        }

        /// <summary>
        /// Refreshes the Unity Editor inspector window to re-draw the inspector values.
        /// </summary>
        /// <param name="rebuildInspectors">If true, will call EditorUtility.ForceRebuildInspectors instead of EditorUtility.ForceReloadInspectors</param>
        public static void RefreshInspectorWindow(bool rebuildInspectors = false)
        {
            if (m_inspectorWindow == null)
            {
                m_inspectorWindow = FindWindow("InspectorWindow");

                if (m_inspectorWindow == null)
                {
                    return;
                }
            }

            // Both reflected methods are looked up together and cached on first use.
            if (m_forceRebuildInspectorsMethod == null)
            {
                ksReflectionObject eu = new ksReflectionObject(typeof(EditorUtility));
                m_forceRebuildInspectorsMethod = eu.GetMethod("ForceRebuildInspectors", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
                m_forceReloadInspectorsMethod = eu.GetMethod("ForceReloadInspectors", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
            }

            if (rebuildInspectors)
            {
                m_forceRebuildInspectorsMethod.Invoke();
            }
            else
            {
                m_forceReloadInspectorsMethod.Invoke();
            }

            m_inspectorWindow.Repaint();
        }

        /// <summary>
        /// Searches for an existing Unity Editor window
        /// </summary>
        /// <param name="className">Class name of the window. Can be UnityEditor classes like SceneView, GameView, etc.</param>
        /// <returns>The window object if an existing window is found</returns>
        public static EditorWindow FindWindow(string className)
        {
            UnityEngine.Object[] windows = FindWindows(className);
            if (windows.Length > 0)
            {
                // If several windows of the class exist, the first one found is returned.
                return (EditorWindow)windows[0];
            }

            return null;
        }

        /// <summary>
        /// Searches for all existing Unity Editor windows
        /// </summary>
        /// <param name="className">Class name of the window.  Can be UnityEditor classes like SceneView, GameView, etc.</param>
        /// <returns>The array of all windows found</returns>
        public static UnityEngine.Object[] FindWindows(string className)
        {
            // The class name is resolved inside the UnityEditor assembly; an unknown name returns
            // an empty array rather than throwing.
            ksReflectionObject typeReflection = new ksReflectionObject(typeof(EditorWindow).Assembly, "UnityEditor." + className);
            if (typeReflection.Type != null)
            {
                return Resources.FindObjectsOfTypeAll(typeReflection.Type);
            }

            return new UnityEngine.Object[0];
        }

        /// <summary>
        /// Opens a new Editor window
        /// </summary>
        /// <param name="className">Class name of the window. Can be UnityEditor classes like SceneView, GameView, etc.</param>
        /// <returns>The window object of the newly created window</returns>
        public static EditorWindow OpenWindow(string className)
        {
            ksReflectionObject typeReflection = new ksReflectionObject(typeof(EditorWindow).Assembly, "UnityEditor." + className);
            if (typeReflection.Type != null)
            {
                return EditorWindow.GetWindow(typeReflection.Type);
            }

            return null;
        }

        /// <summary>
        /// Centers the Editor window to the center of the Unity Editor
        /// </summary>
        /// <param name="window">The Editor Window</param>
        /// <param name="width">Width to resize to (will resize the window if specified)</param>
        /// <param name="height">Height to resize to (will resize the window if specified)</param>
        public static void CenterWindow(EditorWindow window, float width = 400f, float height = 150f)
        {
            Rect editorPosition = GetEditorPosition();
            Rect position = window.position;

            // Uses the requested size, not the window's current size, to compute the centered
            // position.
            position.x = editorPosition.x + ((editorPosition.width - width) / 2f);
            position.y = editorPosition.y + ((editorPosition.height - height) / 2f);
            position.width = width;
            position.height = height;
            window.position = position;
        }

        /// <summary>
        /// Gets the Unity Editor position and size. Useful for finding where Unity Editor windows are opened.
        /// </summary>
        /// <returns>Rect object containing the Unity Editor position and size</returns>
        public static Rect GetEditorPosition()
        {
            ksReflectionObject containerWindow = new ksReflectionObject(typeof(EditorWindow).Assembly, "UnityEditor.ContainerWindow");
            if (containerWindow.Type == null)
            {
                // Returns an empty rect at the origin if the internal container type or the main
                // window cannot be found.
                return new Rect();
            }

            ksReflectionObject showModeField = containerWindow.GetField("m_ShowMode", false);
            ksReflectionObject positionProperty = containerWindow.GetProperty("position", false);
            UnityEngine.Object[] windows = Resources.FindObjectsOfTypeAll(containerWindow.Type);

            // ShowMode seems to be 4 for the main window
            foreach (UnityEngine.Object window in windows)
            {
                if ((int)showModeField.GetValue(window) == 4)
                {
                    return (Rect)positionProperty.GetValue(window);
                }
            }

            return new Rect();
        }

        /// <summary>
        /// Adds a symbol to the define list for active build target.
        /// </summary>
        /// <param name="symbol">The symbol to add to the define list</param>
        /// <returns>True if it was added successfully. False if the symbol already exists</returns>
        public static bool SetDefineSymbol(string symbol)
        {
            string defineSymbols = PlayerSettings.GetScriptingDefineSymbolsForGroup(EditorUserBuildSettings.selectedBuildTargetGroup);
            // Symbols are matched exactly as split on ';', so entries with surrounding spaces do
            // not match.
            string[] symbols = defineSymbols.Split(';');
            if (Array.IndexOf(symbols, symbol) < 0)
            {
                ksLog.Info(typeof(ksEditorUtils), "Setting define symbol " + symbol);
                // Avoids a leading ';' when the define list is empty.
                PlayerSettings.SetScriptingDefineSymbolsForGroup(EditorUserBuildSettings.selectedBuildTargetGroup, string.IsNullOrEmpty(defineSymbols) ? symbol : (defineSymbols + ";" + symbol));
                return true;
            }

            return false;
        }

        /// <summary>
        ///  Removes a symbol from the define list for active build target.
        /// </summary>
        /// <param name="symbol">The symbol to remove from the define list</param>
        /// <returns>True if the symbol was removed successfully, false if the symbol was not in the list already</returns>
        public static bool ClearDefineSymbol(string symbol)
        {
            string defineSymbols = PlayerSettings.GetScriptingDefineSymbolsForGroup(EditorUserBuildSettings.selectedBuildTargetGroup);
            string[] symbols = defineSymbols.Split(';');
            int index = Array.IndexOf(symbols, symbol);
            if (index < 0)
            {
                return false;
            }

            string result = "";
            for (int i = 0; i < symbols.Length; ++i)
            {
                // Only the first matching entry is removed; duplicates of the symbol remain.
                if (i != index)
                {
                    if (result != "")
                    {
                        result += ";";
                    }
                    result += symbols[i];
                }
            }

            ksLog.Info(typeof(ksEditorUtils), "Clearing define symbol " + symbol);
            PlayerSettings.SetScriptingDefineSymbolsForGroup(EditorUserBuildSettings.selectedBuildTargetGroup, result);
            return true;
        }

        /// <summary>
        /// Gets a SerializedProperty's actual value
        /// </summary>
        /// <typeparam name="T">The type to expect it to be</typeparam>
        /// <param name="property">The serialized property</param>
        /// <param name="target">Optionally specify a specific object holding the property</param>
        /// <returns>The value of the property</returns>
        public static T GetPropertyValue<T>(SerializedProperty property, UnityEngine.Object target = null)
        {
            if (property == null)
            {
                return default(T);
            }

            if (target == null)
            {
                target = property.serializedObject.targetObject;
            }

            ksReflectionObject parent = new ksReflectionObject(target);
            // Rewrites Unity's array paths, e.g. "items.Array.data[2].hp" becomes "items[2].hp",
            // so each segment is a field name with an optional index.
            string path = property.propertyPath.Replace(".Array.data[", "[");
            // Pending edits are applied only for array paths on the property's own target, so the
            // reflected fields reflect the serialized values.
            if (path.Length != property.propertyPath.Length && target == property.serializedObject.targetObject)
            {
                // This hack is in case the client hasn't called property.serializedObject.ApplyModifiedProperties() recently
                property.serializedObject.ApplyModifiedProperties();
            }

            foreach (string name in path.Split('.'))
            {
                int i = name.IndexOf("[");
                if (i >= 0)
                {
                    parent = parent.GetField(name.Substring(0, i), false);
                    // Extracts the digits between the brackets; if they are not a valid integer
                    // the field itself is used without indexing.
                    if (int.TryParse(name.Substring(i + 1, name.Length - i - 2), out i))
                    {
                        parent = parent.GetIndexedElement(i);
                    }
                }
                else
                {
                    parent = parent.GetField(name, false);
                }
            }

            object obj = parent.GetValue();
            // A null value or one of a different type both yield default(T) rather than throwing.
            if (obj == null || !(obj is T))
            {
                return default(T);
            }

            return (T)obj;
        }

        private static EditorWindow m_inspectorWindow;
        private static ksReflectionObject m_forceRebuildInspectorsMethod;
        private static ksReflectionObject m_forceReloadInspectorsMethod;
    }
}

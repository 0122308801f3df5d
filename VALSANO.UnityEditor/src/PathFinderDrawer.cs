/*
 * Shows a string field in the Unity inspector as a text box with a small browse button, and keeps
 * what is stored a cleaned file or folder path. Typed edits are cleaned at once, and folder paths
 * get a trailing separator. A button press saves the current value and hooks OpenFileBrowser onto
 * EditorApplication.update, so the file or folder panel opens on a later editor tick, outside
 * OnGUI. The chosen path is held in m_outPath until the next OnGUI pass writes it into the
 * property. When the attribute asks for relative paths, a result inside the project folder is made
 * relative to the project root.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEditor;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace VALSANO.Unity.Editor
{
    [CustomPropertyDrawer(typeof(ksPathFinderAttribute))]
    class PathFinderDrawer : PropertyDrawer
    {
        /// <summary>
        /// Value of the property when the browse button was pressed; used as the panel's starting
        /// folder.
        /// </summary>
        string m_inPath;
        /// <summary>
        /// Path picked in the panel, waiting for OnGUI to apply it. Null or empty means nothing is
        /// pending.
        /// </summary>
        string m_outPath;

        private static string m_projectRoot;

        /// <summary>
        /// Drops the last six characters of Application.dataPath (the length of its trailing Assets
        /// folder name) to get the project folder, cleans it, and caches it for every drawer.
        /// </summary>
        private static string ProjectRoot
        {
            get
            {
                if (m_projectRoot == null)
                {
                    m_projectRoot = ksPathUtils.Clean(Application.dataPath.Substring(0, Application.dataPath.Length - 6));
                }

                return m_projectRoot;
            }
        }

        private void OpenFileBrowser()
        {
            // Unhooks itself first so the panel opens only once per button press.
            EditorApplication.update -= OpenFileBrowser;

            ksPathFinderAttribute finderAttribute = (ksPathFinderAttribute)attribute;

            m_outPath = finderAttribute.DirOnly ?
                            EditorUtility.OpenFolderPanel(finderAttribute.Title, m_inPath, "") :
                            EditorUtility.OpenFilePanel(finderAttribute.Title, m_inPath, "");

            // A cancelled panel returns an empty path, so nothing is applied and the property
            // keeps its value.
            if (string.IsNullOrEmpty(m_outPath))
            {
                return;
            }

            m_outPath = ksPathUtils.Clean(m_outPath);

            // The +1 skips the separator after the root. For example, root C:/Proj and pick
            // C:/Proj/Data/a.txt give Data/a.txt, and picking the root itself gives ".".
            if (finderAttribute.Relative && m_outPath.StartsWith(ProjectRoot))
            {
                if (m_outPath.Length == ProjectRoot.Length)
                {
                    m_outPath = ".";
                }
                else
                {
                    m_outPath = m_outPath.Substring(ProjectRoot.Length + 1);
                }
            }

            // Folder results end in a separator, matching how typed folder paths are stored in
            // OnGUI.
            if (finderAttribute.DirOnly)
            {
                if (!string.IsNullOrEmpty(m_outPath) && !m_outPath.EndsWith($"{System.IO.Path.DirectorySeparatorChar}") && !m_outPath.EndsWith($"{System.IO.Path.AltDirectorySeparatorChar}"))
                {
                    m_outPath = m_outPath + System.IO.Path.DirectorySeparatorChar;
                }
            }
        }

        public override void OnGUI(Rect position, SerializedProperty property, GUIContent label)
        {
            GUIStyle style = new GUIStyle(EditorStyles.label);
            style.margin = new RectOffset(0, 0, 0, 0);
            style.fixedWidth = 20.0f;
            Rect titleRect = position;
            Rect buttonRect = position;
            // The text field is made 20 units narrower to leave room for the 20-unit browse button
            // at its right.
            titleRect.width = position.width - 20f;
            buttonRect.x = position.width - 2;
            buttonRect.width = 20f;
            buttonRect.y -= 1.0f;
            EditorGUILayout.BeginHorizontal();
            string result =  EditorGUI.TextField(titleRect, property.displayName, property.stringValue);
            // Cleaning and the separator rule run only when the text actually changed, so an
            // unchanged value is never rewritten.
            if (result != property.stringValue)
            {
                ksPathFinderAttribute finderAttribute = (ksPathFinderAttribute)attribute;
                result = ksPathUtils.Clean(result);
                if (finderAttribute.DirOnly)
                {
                    if (!string.IsNullOrEmpty(result) && !result.EndsWith($"{System.IO.Path.DirectorySeparatorChar}") && !result.EndsWith($"{System.IO.Path.AltDirectorySeparatorChar}"))
                    {
                        result = result + System.IO.Path.DirectorySeparatorChar;
                    }
                }
                property.stringValue = result;
            }

            if (GUI.Button(buttonRect, "⊙", style))
            {
                // Stores the current value now, because OpenFileBrowser runs later, outside this
                // GUI pass.
                m_inPath = property.stringValue;
                EditorApplication.update += OpenFileBrowser;
            }

            EditorGUILayout.EndHorizontal();

            // Applies a panel result and clears it so it is written only once. Dropping keyboard
            // focus makes a focused text field show the new value instead of its edit buffer.
            if (!string.IsNullOrEmpty(m_outPath))
            {
                property.stringValue = m_outPath;
                m_outPath = null;
                GUI.FocusControl("");
            }
        }
    }
}

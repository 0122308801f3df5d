using UnityEditor;

namespace VALSANO.Unity.Editor
{
    /// <summary>
    /// Provides some (possibly) useful editor callbacks for various events
    /// </summary>
    public class ksEditorEvents : AssetPostprocessor
    {
        public delegate void NewAssetsHandler(string[] paths);
        public delegate void CompileStartHandler();
        public delegate void FocusChangeHandler(bool focused);

        public static event NewAssetsHandler OnNewAssets;
        public static event CompileStartHandler OnCompileStart
        {
            add
            {
                // Polling starts on the first subscription and stops after one compile is
                // detected; subscribing again afterwards re-arms it.
                if (!m_pollingCompilation)
                {
                    EditorApplication.update += CheckCompile;
                    m_pollingCompilation = true;
                }

                m_onCompileStart += value;
            }

            // Removing the last handler does not stop compile polling; it stops only after a
            // compile is seen.
            remove { m_onCompileStart -= value; }
        }
        private static event CompileStartHandler m_onCompileStart;

        public static event FocusChangeHandler OnFocusChange
        {
            add
            {
                // The focus poll is hooked only for the first subscriber, with the current focus
                // state captured so no change is reported on hookup.
                if (m_onFocusChange == null)
                {
                    EditorApplication.update += CheckFocus;
                    m_focused = ksEditorUtils.IsUnityFocused;
                }

                m_onFocusChange += value;
            }

            remove
            {
                m_onFocusChange -= value;

                if (m_onFocusChange == null)
                {
                    // Unhooks the poll when the last subscriber leaves, so the next subscriber
                    // re-captures the focus state.
                    EditorApplication.update -= CheckFocus;
                }
            }
        }
        private static event FocusChangeHandler m_onFocusChange;

        private static bool m_pollingCompilation;
        private static bool m_focused;

        /// <summary>
        /// Checks if Unity Editor just recompiled scripts
        /// </summary>
        private static void CheckCompile()
        {
            if (EditorApplication.isCompiling)
            {
                if (m_onCompileStart != null)
                {
                    m_onCompileStart();
                }

                // Handlers fire once per compile; the poll then removes itself, and a script
                // reload generally resets static state anyway.
                EditorApplication.update -= CheckCompile;
                m_pollingCompilation = false;
            }
        }

        /// <summary>
        /// Checks if Unity Editor window focus changed
        /// </summary>
        private static void CheckFocus()
        {
            if (m_focused != ksEditorUtils.IsUnityFocused)
            {
                m_focused = ksEditorUtils.IsUnityFocused;

                if (m_onFocusChange != null)
                {
                    m_onFocusChange(m_focused);
                }
            }
        }

        /// <summary>
        /// Callback invoked after Unity Editor imports or modifies assets. This callback gets add to OnNewAssets.
        /// </summary>
        /// <param name="importedAssets">Newly or updated asset paths</param>
        /// <param name="deletedAssets">Removed asset paths</param>
        /// <param name="movedAssets">New paths of moved assets</param>
        /// <param name="movedFromAssetPaths">Old paths of moved assets</param>
        static void OnPostprocessAllAssets(string[] importedAssets, string[] deletedAssets, string[] movedAssets, string[] movedFromAssetPaths)
        {
            if (OnNewAssets != null)
            {
                // Imported and moved paths are raised as separate calls; deleted assets are never
                // reported.
                if (importedAssets.Length > 0)
                {
                    OnNewAssets(importedAssets);
                }

                if (movedAssets.Length > 0)
                {
                    OnNewAssets(movedAssets);
                }
            }
        }
    }
}

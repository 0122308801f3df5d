using System;
using System.Reflection;
using UnityEditor;
using UnityEngine;
using VALSANO.Reactor;

namespace VALSANO.Unity.Editor
{
    /// <summary> Helper class that allows you to programatically utilize that built-in icons or icons you've added from a file. </summary>
    /// <remarks>
    /// To use this simply instantiate an instance of ksIconUtility and call SetIcon. In the case where you can't find an
    /// icon you need it's possible to load the texture from a file and pass it to SetIcon. You can also use
    /// GetBuiltInIcons() to acquire all the icons we support as textures to see what they look like.
    /// </remarks>
    public class ksIconUtility
    {
        /// <summary>
        /// The order must match LoadIcons: 8 labels, then 16 dot icons, so circles are indexes 8-15
        /// and diamonds 16-23.
        /// </summary>
        public enum Icon { GREY_LABEL, BLUE_LABEL, CYAN_LABEL, GREEN_LABEL, YELLOW_LABEL, ORANGE_LABEL, RED_LABEL, PURPLE_LABEL, 
                            GREY_CIRCLE, BLUE_CIRCLE, CYAN_CIRCLE, GREEN_CIRCLE, YELLOW_CIRCLE, ORANGE_CIRCLE, RED_CIRCLE, PURPLE_CIRCLE,
                            GREY_DIAMOND, BLUE_DIAMOND, CYAN_DIAMOND, GREEN_DIAMOND, YELLOW_DIAMOND, ORANGE_DIAMOND, RED_DIAMOND, PURPLE_DIAMOND };

        private static GUIContent[] m_icons;
        private GameObject m_gameObject;

        /// <summary> Gets the full list of icons available to the Unity Editor as textures </summary>
        public Texture2D[] GetBuiltInIcons()
        {
            if (m_icons == null && !LoadIcons())
                return new Texture2D[0];

            Texture2D[] icons = new Texture2D[m_icons.Length];
            for (int i = 0; i < icons.Length; i++)
                icons[i] = m_icons[i].image as Texture2D;
            return icons;
        }

        /// <summary> Sets the editor icon associated with the object to a provided icon </summary>
        public bool SetIcon(UnityEngine.Object obj, Icon icon)
        {
            if (m_icons == null && !LoadIcons())
                return false;

            // The cast gives null when the image is not a Texture2D. The texture overload then
            // returns false.
            return SetIcon(obj, m_icons[(int)icon].image as Texture2D);
        }

        /// <summary> Sets the editor icon associated with the monobehaviour to a provided icon </summary>
        public bool SetIcon<T>(Icon icon) where T : MonoBehaviour
        {
            MonoScript script = LoadScript(typeof(T));
            return (script != null && SetIcon(script, icon));
        }

        /// <summary> Sets the editor icon associated with the class to a provided icon </summary>
        public bool SetIcon(Type type, Icon icon)
        {
            MonoScript script = LoadScript(type);
            return (script != null && SetIcon(script, icon));
        }

        /// <summary> Use reflection to set the icon for a given object to a provided texture </summary>
        public bool SetIcon(UnityEngine.Object obj, Texture2D texture)
        {
            if (texture == null)
                return false;
            try
            {
                // SetIconForObject is not public on EditorGUIUtility, so it is called through
                // reflection. If it is missing, Invoke on null throws and the catch below returns
                // false.
                MethodInfo info = typeof(EditorGUIUtility).GetMethod("SetIconForObject",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                info.Invoke(null, new object[] { obj, texture });
            }
            catch (Exception e)
            {
                ksLog.Error(this, "Error setting icon", e);
                return false;
            }
            return true;
        }

        /// <summary> Sets the editor icon associated with the monobehaviour to a provided texture </summary>
        public bool SetIcon<T>(Texture2D texture) where T : UnityEngine.Object
        {
            MonoScript script = LoadScript(typeof(T));
            return (script != null && SetIcon(script, texture));
        }

        /// <summary> Sets the editor icon associated with the monobehaviour to a provided texture </summary>
        public bool SetIcon(Type type, Texture2D texture)
        {
            MonoScript script = LoadScript(type);
            return (script != null && SetIcon(script, texture));
        }

        /// <summary> Call CleanUp to clean-up the GameObject we use to generate monobehaviours </summary>
        public void CleanUp()
        {
            if (m_gameObject != null)
                UnityEngine.Object.DestroyImmediate(m_gameObject);
        }

        /// <summary> Load all the builtin icons supported by the Editor </summary>
        private bool LoadIcons()
        {
            try
            {
                // A failure partway leaves the array filled only in part, but m_icons is no longer
                // null, so no later call retries loading.
                m_icons = new GUIContent[24];
                LoadIcons("sv_label_", "", 8, 0);
                // "sv_icon_dot0".."15" fill indexes 8-23, the circles followed by the diamonds.
                LoadIcons("sv_icon_dot", "_pix16_gizmo", 16, 8);
            }
            catch (Exception e)
            {
                ksLog.Error(this, "Error loading icons", e);
                return false;
            }

            return true;
        }

        /// <summary> Loads a set of icons with a given formatting </summary>
        private void LoadIcons(string baseName, string postFix, int count, int offset)
        {
            for (int i = 0; i < count; i++)
                m_icons[i + offset] = EditorGUIUtility.IconContent(baseName + i + postFix);
        }

        /// <summary> Loads a MonoScript instance associated with a given type </summary>
        private MonoScript LoadScript(Type type)
        {
            try
            {
                // Generic and abstract types cannot be instantiated, so they get no script.
                if (type.IsGenericType || type.IsAbstract)
                    return null;
                if (type.IsSubclassOf(typeof(MonoBehaviour)))
                {
                    if (m_gameObject == null)
                        m_gameObject = new GameObject();
                    return MonoScript.FromMonoBehaviour(m_gameObject.AddComponent(type) as MonoBehaviour);
                }
                else
                {
                    // Any type that is not a MonoBehaviour is made as a ScriptableObject. Other
                    // types fail here and the catch returns null.
                    ScriptableObject obj = ScriptableObject.CreateInstance(type);
                    MonoScript script = MonoScript.FromScriptableObject(obj);
                    UnityEngine.Object.DestroyImmediate(obj);
                    return script;
                }
            }
            catch (Exception e)
            {
                ksLog.Error(this, "Error loading script " + type, e);
            }
            return null;
        }
    }
}

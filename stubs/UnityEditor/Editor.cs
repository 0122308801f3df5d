// Stand-in for the Unity editor's API (UnityEditor, UnityEditorInternal) and the GUI types of the
// engine that the editor tools draw with. Not the editor: drawing calls draw nothing and return
// the value they were given, EditorPrefs keeps its keys in memory, ScriptableObject.CreateInstance
// creates the type, EditorWindow.GetWindow creates the window and calls its OnEnable, and
// EditorApplication.update is an event that the caller raises. Only the members the tools call.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 size { get => new Vector2(width, height); set { width = value.x; height = value.y; } }
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }
    public enum KeyCode { None = 0, Return = 13, Escape = 27 }

    public class Texture : Object { public int width, height; }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class GUIStyleState { public Color textColor; public Texture2D background; }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { if (other != null) { fontStyle = other.fontStyle; fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; } }
        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap, richText, stretchWidth, stretchHeight;
        public float fixedWidth, fixedHeight;
        public RectOffset margin = new RectOffset(), padding = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public Vector2 CalcSize(GUIContent content) => new Vector2((content?.text?.Length ?? 0) * 7, 16);
        public float CalcHeight(GUIContent content, float width) => 16;
        public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition) => 0;
        public static implicit operator GUIStyle(string name) => new GUIStyle();
    }

    public class GUIContent
    {
        public string text, tooltip;
        public Texture image;
        public static GUIContent none => new GUIContent();
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent other) { text = other.text; tooltip = other.tooltip; image = other.image; }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle(), textField = new GUIStyle(); }

    public sealed class GUILayoutOption { }

    public class Event
    {
        public static Event current { get; set; } = new Event();
        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition;
        public int button;
        public void Use() { }
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; }
        public static bool Button(Rect position, string text) => false;
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => false;
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption();
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => false;
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => false;
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) { }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(Texture image, GUIStyle style, params GUILayoutOption[] options) { }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
            type.GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(instance, null);
            return instance;
        }
    }

    public class Component : Object { }
    public class MonoBehaviour : Component { }
    public class GameObject : Object
    {
        public Component AddComponent(Type type) => (Component)Activator.CreateInstance(type, true);
    }

    public class ExitGUIException : Exception { }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color c) =>
            ((int)(c.r * 255)).ToString("X2") + ((int)(c.g * 255)).ToString("X2") + ((int)(c.b * 255)).ToString("X2") + ((int)(c.a * 255)).ToString("X2");
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style) => new Rect(0, 0, 300, 16);
    }

    public static class Resources
    {
        internal static readonly List<Object> Loaded = new List<Object>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Loaded.FindAll(o => o is T).ConvertAll(o => (T)o).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Loaded.FindAll(o => type.IsInstanceOfType(o)).ToArray();
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; set; } = 0.02f;
    }

    public static class Screen
    {
        public static float width { get; set; } = 1024;
        public static float height { get; set; } = 768;
    }
}

namespace UnityEditor
{
    public enum MessageType { None, Info, Warning, Error }
    public enum MouseCursor { Arrow, Text, Link }
    public enum BuildTargetGroup { Unknown, Standalone }

    [AttributeUsage(AttributeTargets.Class)]
    public class InitializeOnLoadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class MenuItem : Attribute
    {
        public MenuItem(string itemName) { }
        public MenuItem(string itemName, bool isValidateFunction, int priority) { }
        public MenuItem(string itemName, bool isValidateFunction) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomPropertyDrawer : Attribute
    {
        public CustomPropertyDrawer(Type type) { }
        public CustomPropertyDrawer(Type type, bool useForChildren) { }
    }

    public enum SerializedPropertyType { Generic, Integer, Boolean, Float, String }

    public class SerializedObject
    {
        public SerializedObject(UnityEngine.Object obj) { targetObject = obj; targetObjects = new[] { obj }; }
        public UnityEngine.Object targetObject;
        public UnityEngine.Object[] targetObjects;
        public SerializedProperty FindProperty(string path) => new SerializedProperty { propertyPath = path, serializedObject = this };
        public bool ApplyModifiedProperties() => true;
    }

    public class SerializedProperty
    {
        public SerializedObject serializedObject;
        public SerializedPropertyType propertyType;
        public string stringValue, tooltip;
        public bool boolValue;
        public int intValue;
        public float floatValue;
        public bool hasMultipleDifferentValues;
        public string displayName, name, propertyPath;
    }

    public abstract class PropertyDrawer
    {
        public PropertyAttribute attribute { get; internal set; }
        public virtual void OnGUI(Rect position, SerializedProperty property, GUIContent label) { }
        public virtual float GetPropertyHeight(SerializedProperty property, GUIContent label) => 16;
    }

    /// <summary>Post-processing of imported assets; the caller hands the lists to each subclass.</summary>
    public class AssetPostprocessor
    {
        /// <summary>Calls each subclass's static OnPostprocessAllAssets, as the editor does after an import.</summary>
        public static void PostprocessAllAssets(string[] imported, string[] deleted, string[] moved, string[] movedFrom)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type type in types)
                {
                    if (!type.IsSubclassOf(typeof(AssetPostprocessor))) continue;
                    type.GetMethod("OnPostprocessAllAssets", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                        ?.Invoke(null, new object[] { imported, deleted, moved, movedFrom });
                }
            }
        }
    }

    public class MonoScript : UnityEngine.Object
    {
        public static MonoScript FromScriptableObject(ScriptableObject o) => new MonoScript { name = o.GetType().Name };
        public static MonoScript FromMonoBehaviour(MonoBehaviour o) => new MonoScript { name = o.GetType().Name };
    }

    public static class EditorPrefs
    {
        private static readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public static bool HasKey(string key) => m_values.ContainsKey(key);
        public static void DeleteKey(string key) => m_values.Remove(key);
        public static void SetString(string key, string value) => m_values[key] = value;
        public static string GetString(string key, string defaultValue = "") => m_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => m_values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => m_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetBool(string key, bool value) => m_values[key] = value;
        public static bool GetBool(string key, bool defaultValue = false) => m_values.TryGetValue(key, out object v) && v is bool b ? b : defaultValue;
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();
        public static CallbackFunction update;
        public static bool isCompiling => false;
        /// <summary>Raises update once, as the editor does each frame.</summary>
        public static void RaiseUpdate() => update?.Invoke();
    }

    public static class PlayerSettings
    {
        private static readonly Dictionary<BuildTargetGroup, string> m_defines = new Dictionary<BuildTargetGroup, string>();
        public static string GetScriptingDefineSymbolsForGroup(BuildTargetGroup group) => m_defines.TryGetValue(group, out string d) ? d : "";
        public static void SetScriptingDefineSymbolsForGroup(BuildTargetGroup group, string defines) => m_defines[group] = defines;
    }

    public static class EditorUserBuildSettings
    {
        public static BuildTargetGroup selectedBuildTargetGroup => BuildTargetGroup.Standalone;
    }

    public static class EditorUtility
    {
        public static string OpenFolderPanel(string title, string folder, string defaultName) => "";
        public static string OpenFilePanel(string title, string directory, string extension) => "";
        public static void ForceReloadInspectors() { }
        public static void ForceRebuildInspectors() { }
    }

    public static class AssetDatabase
    {
        public static void Refresh() { }
    }

    public static class EditorStyles
    {
        public static GUIStyle label => new GUIStyle();
        public static GUIStyle foldout => new GUIStyle();
        public static GUIStyle helpBox => new GUIStyle();
        public static GUIStyle boldLabel => new GUIStyle { fontStyle = FontStyle.Bold };
    }

    public static class EditorGUIUtility
    {
        public static bool isProSkin => false;
        public static float labelWidth { get; set; } = 150;
        public static void AddCursorRect(Rect position, MouseCursor mouse) { }
        public static GUIContent IconContent(string name) => new GUIContent();
    }

    public static class EditorGUI
    {
        public static int indentLevel { get; set; }
        public static bool showMixedValue { get; set; }
        private static readonly Stack<bool> m_changed = new Stack<bool>();
        public static void LabelField(Rect position, string label) { }
        public static void LabelField(Rect position, string label, string label2) { }
        public static void LabelField(Rect position, GUIContent label) { }
        public static void LabelField(Rect position, GUIContent label, GUIStyle style) { }
        public static void LabelField(Rect position, string label, GUIStyle style) { }
        public static string TextField(Rect position, string text) => text;
        public static string TextField(Rect position, string label, string text) => text;
        public static string TextField(Rect position, GUIContent label, string text) => text;
        public static string PasswordField(Rect position, string password) => password;
        public static string PasswordField(Rect position, string label, string password) => password;
        public static string PasswordField(Rect position, GUIContent label, string password) => password;
        public static bool Toggle(Rect position, bool value) => value;
        public static bool Toggle(Rect position, string label, bool value) => value;
        public static bool Toggle(Rect position, GUIContent label, bool value) => value;
        public static bool Foldout(Rect position, bool foldout, string content) => foldout;
        public static bool Foldout(Rect position, bool foldout, string content, bool toggleOnLabelClick) => foldout;
        public static bool Foldout(Rect position, bool foldout, GUIContent content, bool toggleOnLabelClick) => foldout;
        public static void HelpBox(Rect position, string message, MessageType type) { }
        public static void FocusTextInControl(string name) { }
        public static void BeginDisabledGroup(bool disabled) { }
        public static void EndDisabledGroup() { }
        public static void BeginChangeCheck() => m_changed.Push(false);
        public static bool EndChangeCheck() => m_changed.Count > 0 && m_changed.Pop();
    }

    public static class EditorGUILayout
    {
        public static Rect GetControlRect(params GUILayoutOption[] options) => new Rect(0, 0, 300, 16);
        public static Rect GetControlRect(bool hasLabel, float height, params GUILayoutOption[] options) => new Rect(0, 0, 300, height);
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space() { }
        public static void Space(float width) { }
        public static bool Toggle(string label, bool value, params GUILayoutOption[] options) => value;
        public static bool Toggle(GUIContent label, bool value, params GUILayoutOption[] options) => value;
        public static bool Foldout(bool foldout, string content) => foldout;
        public static bool Foldout(bool foldout, string content, bool toggleOnLabelClick) => foldout;
        public static bool Foldout(bool foldout, string content, bool toggleOnLabelClick, GUIStyle style) => foldout;
        public static bool Foldout(bool foldout, GUIContent content, bool toggleOnLabelClick) => foldout;
        public static bool PropertyField(SerializedProperty property, params GUILayoutOption[] options) => false;
        public static bool PropertyField(SerializedProperty property, GUIContent label, params GUILayoutOption[] options) => false;
    }

    public class EditorWindow : ScriptableObject
    {
        public GUIContent titleContent { get; set; } = new GUIContent();
        public Rect position { get; set; }
        public Vector2 minSize { get; set; }
        public Vector2 maxSize { get; set; }
        public bool wantsMouseMove { get; set; }
        internal bool IsOpen { get; private set; }

        /// <summary>Returns the open window of the type, or creates it and calls its OnEnable.</summary>
        public static T GetWindow<T>() where T : EditorWindow => (T)GetWindow(typeof(T));
        public static T GetWindow<T>(bool utility, string title) where T : EditorWindow { T w = GetWindow<T>(); w.titleContent = new GUIContent(title); return w; }
        public static T GetWindow<T>(string title) where T : EditorWindow { T w = GetWindow<T>(); w.titleContent = new GUIContent(title); return w; }
        public static EditorWindow GetWindow(Type type)
        {
            EditorWindow open = (EditorWindow)Resources.Loaded.Find(o => o.GetType() == type);
            if (open != null) return open;
            EditorWindow window = (EditorWindow)CreateInstance(type);
            window.IsOpen = true;
            Resources.Loaded.Add(window);
            return window;
        }
        public void Show() { }
        public void ShowUtility() { }
        public void Focus() { }
        public void Repaint() { }
        public void Close() { Resources.Loaded.Remove(this); IsOpen = false; }
    }
}

namespace UnityEditorInternal
{
    public static class InternalEditorUtility
    {
        public static bool isApplicationActive => true;
    }
}

namespace UnityEditor
{
    /// <summary>The editor's window layout; no window is ever maximized outside the editor.</summary>
    internal static class WindowLayout
    {
        internal static EditorWindow GetMaximizedWindow() => null;
    }
}

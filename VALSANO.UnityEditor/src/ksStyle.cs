/*
 * Shared editor GUI helpers: skin-dependent colours, buttons, clickable links, rich-text help
 * boxes with links, text fields with placeholders, foldouts, separators and a numeric override
 * field. Every GUIStyle and icon is kept in a static field, built on the first call that needs it,
 * and reused by all later calls. HelpBox builds rich text that colours link segments and records
 * their character ranges, then maps the mouse to a character index to find which link was hit.
 * NumericOverrideField and HasMixedNumericOverrides share one rule: a negative number means not
 * overridden.
 */
using System;
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;

namespace VALSANO.Unity.Editor
{
    public class ksStyle
    {
        public const int CONFIG_GROUP = 35;
        public const int WINDOW_GROUP = 20;
        public const int BUILD_GROUP  = 40;

        public const float BUTTON_WIDTH = 200f;
        public const int LINE_HEIGHT = 20;

        /// <summary>
        /// Each colour is chosen on every access, using the first value for the dark Pro skin and
        /// the second for the light skin.
        /// </summary>
        public static Color LinkColor => EditorGUIUtility.isProSkin ? new Color(0.04f, 0.69f, 0.92f, 1) : new Color(0.02f, 0.39f, 0.76f, 1);
        public static Color32 WarningColour => EditorGUIUtility.isProSkin ? new Color32(244, 188, 2, 255) : new Color32(183, 64, 0, 255);
        public static Color32 PrefabColour => EditorGUIUtility.isProSkin ? new Color32(76, 128, 217, 255) : new Color32(0, 39, 131, 255);
        public static Color32 MissingPrefabColour => EditorGUIUtility.isProSkin ? new Color32(180, 102, 102, 255) : new Color32(64, 13, 13, 255);
        public static Color32 HighlightColour => EditorGUIUtility.isProSkin ? new Color32(255, 255, 255, 16) : new Color32(0, 0, 0, 16);
        public static Color32 SelectionHighlightColour => EditorGUIUtility.isProSkin ? new Color32(255, 255, 255, 24) : new Color32(0, 0, 0, 24);

        private const float FOLDOUT_PADDING = 13f;

        private const string CIRCLE_DOT = "⊙";

        public const string HIGHLIGHT_BLUE = "#3172D6";

        private static GUIStyle m_lineStyle;
        private static GUIStyle m_titleStyle;
        private static GUIStyle m_linkStyle;
        private static GUIStyle m_helpBox;
        private static GUIStyle m_textPlaceholder;

        private static Texture2D m_infoIcon;
        private static Texture2D m_warningIcon;
        private static Texture2D m_errorIcon;

        /// <summary>
        /// Centres the button between two flexible spaces and caps its width at BUTTON_WIDTH. With
        /// an icon, the label gets a leading space to separate it from the image. Returns true in
        /// the frame the button is clicked.
        /// </summary>
        public static bool Button(string name, Texture2D icon = null)
        {
            GUILayout.BeginHorizontal();
            {
                GUILayout.FlexibleSpace();
                bool pressed = GUILayout.Button(icon == null ? new GUIContent(name) : new GUIContent(" " + name, icon), GUILayout.MaxWidth(BUTTON_WIDTH));
                GUILayout.FlexibleSpace();
                // Closes the horizontal group before returning; the braces only scope the block.
                GUILayout.EndHorizontal();
                return pressed;
            }
        }

        /// <summary>
        /// Draws a plain button and shows the given cursor while the mouse is over its rect.
        /// </summary>
        public static bool Button(Rect rect, string name, MouseCursor mouseCursor = MouseCursor.Arrow)
        {
            bool pressed = GUI.Button(rect, name);
            EditorGUIUtility.AddCursorRect(rect, mouseCursor);
            return pressed;
        }

        public static void Link(string text, string url)
        {
            Rect rect = EditorGUILayout.GetControlRect();
            Link(new Vector2(rect.x, rect.y), text, url);
        }

        /// <summary>
        /// Sizes the rect from the text measured with the default label style, then draws the text
        /// as a borderless button in the link colour. The colour is set once, when the style is
        /// first built.
        /// </summary>
        public static void Link(Vector2 position, string text, string url)
        {
            Vector2 size = EditorStyles.label.CalcSize(new GUIContent(text));

            Rect rect = new Rect(position.x, position.y, size.x, size.y);

            if (m_linkStyle == null)
            {
                m_linkStyle = new GUIStyle(EditorStyles.label);
                m_linkStyle.normal.textColor = LinkColor;
                m_linkStyle.hover.textColor = m_linkStyle.normal.textColor;
            }

            GUIContent linkText = new GUIContent(text);

            bool pressed = GUI.Button(rect, linkText, m_linkStyle);

            EditorGUIUtility.AddCursorRect(rect, MouseCursor.Link);

            // While hovering, draws underscores over the text. It starts with one underscore per
            // character, then adds more until they are at least as wide as the text.
            if (rect.Contains(Event.current.mousePosition))
            {
                GUIContent underlineText = new GUIContent();

                underlineText.text = new string('_', linkText.text.Length);
                float totalWidth = m_linkStyle.CalcSize(linkText).x;

                while (m_linkStyle.CalcSize(underlineText).x < totalWidth)
                {
                    underlineText.text += '_';
                }
                GUI.Label(rect, underlineText, m_linkStyle);
            }

            if (pressed)
            {
                Application.OpenURL(url);
            }
        }

        /// <summary>
        /// Reads linkStrings in pairs of text and URL. A pair with a non-null URL becomes a
        /// coloured link, and a null URL or an odd last item is added as plain text. For example,
        /// ("Read ", null, "the guide", u) gives plain "Read " followed by link 0. The return value
        /// is the index of the clicked link among the links only, or -1 if no link was clicked.
        /// </summary>
        public static int HelpBox(MessageType type, params string[] linkStrings)
        {
            if (m_helpBox == null)
            {
                m_helpBox = new GUIStyle(EditorStyles.helpBox);
                m_helpBox.richText = true;
                m_helpBox.fontSize = 12;
            }

            GUIContent content = new GUIContent();

            var linkInfos = new List<LinkInfo>();

            content.image = GetHelpBoxIcon(type);

            for (int i = 0; i < linkStrings.Length; i += 2)
            {
                if (i + 1 < linkStrings.Length && linkStrings[i + 1] != null)
                {
                    content.text += "<color=#" + ColorUtility.ToHtmlStringRGBA(LinkColor) + ">";
                    LinkInfo linkInfo = new LinkInfo();

                    linkInfo.URL = linkStrings[i + 1];
                    // Both indices are taken after the opening colour tag is added, so the range
                    // covers the visible link text in the rich string. EndIndex is checked with <=
                    // below, so the position just after the last character also counts.
                    linkInfo.StartIndex = content.text.Length;
                    linkInfo.EndIndex = linkInfo.StartIndex + linkStrings[i].Length;

                    linkInfos.Add(linkInfo);

                    content.text += linkStrings[i] + "</color>";
                }
                else
                {
                    content.text += linkStrings[i];
                }
            }

            Rect rect = GUILayoutUtility.GetRect(content, m_helpBox);
            GUI.Label(rect, content, m_helpBox);
            int clickedIndex = -1;

            if (rect.Contains(Event.current.mousePosition))
            {
                // Moves the mouse left by the icon width less 5, and up by half of how much taller
                // the icon is than the text (never negative). This puts it in the text's own
                // coordinates before it is mapped to a character index.
                Vector2 imageSize = m_helpBox.CalcSize(new GUIContent(content.image));
                Vector2 textSize = m_helpBox.CalcSize(new GUIContent(content.text));
                Vector2 mousePosition = Event.current.mousePosition - new Vector2(imageSize.x - 5, Math.Max(0, imageSize.y - textSize.y) / 2);

                int index = m_helpBox.GetCursorStringIndex(rect, content, mousePosition);

                for (int i = 0; i < linkInfos.Count; i++)
                {
                    LinkInfo linkInfo = linkInfos[i];

                    if (index >= linkInfo.StartIndex && index <= linkInfo.EndIndex)
                    {
                        EditorGUIUtility.AddCursorRect(rect, MouseCursor.Link);

                        // Hovering only changes the cursor; a click is recorded only on MouseDown.
                        if (Event.current.type != EventType.MouseDown)
                            break;

                        clickedIndex = i;

                        // URLs are never null here, but an empty one still reports its index
                        // without opening anything, so the caller can handle the click.
                        if (string.IsNullOrEmpty(linkInfo.URL))
                            break;

                        Application.OpenURL(linkInfo.URL);
                        break;
                    }
                }
            }

            return clickedIndex;
        }

        /// <summary>
        /// Reads the info, warning and error icons through ksReflectionObject from
        /// EditorGUIUtility's properties and caches each one on first request. Other message types,
        /// such as None, return null.
        /// </summary>
        public static Texture2D GetHelpBoxIcon(MessageType type)
        {
            switch (type)
            {
                case MessageType.Info:
                    if (m_infoIcon == null)
                        m_infoIcon = new ksReflectionObject(typeof(EditorGUIUtility)).GetProperty("infoIcon", false).GetValue(null) as Texture2D;

                    return m_infoIcon;
                case MessageType.Warning:
                    if (m_warningIcon == null)
                        m_warningIcon = new ksReflectionObject(typeof(EditorGUIUtility)).GetProperty("warningIcon", false).GetValue(null) as Texture2D;

                    return m_warningIcon;
                case MessageType.Error:
                    if (m_errorIcon == null)
                        m_errorIcon = new ksReflectionObject(typeof(EditorGUIUtility)).GetProperty("errorIcon", false).GetValue(null) as Texture2D;

                    return m_errorIcon;
            }

            return null;
        }

        /// <summary>
        /// Draws the grey, italic, centred placeholder on top of the field only while the text is
        /// empty. PasswordField builds the same style, so either can be called first.
        /// </summary>
        public static string TextField(Rect rect, string text, string placeholder = "")
        {
            if (m_textPlaceholder == null)
            {
                m_textPlaceholder = new GUIStyle(GUI.skin.label);
                m_textPlaceholder.fontStyle = FontStyle.Italic;
                m_textPlaceholder.normal.textColor = Color.grey;
                m_textPlaceholder.alignment = TextAnchor.MiddleCenter;
            }

            text = EditorGUI.TextField(rect, text);

            if (string.IsNullOrEmpty(text))
            {
                EditorGUI.LabelField(rect, placeholder, m_textPlaceholder);
            }

            return text;
        }

        public static string PasswordField(Rect rect, string text, string placeholder = "")
        {
            if (m_textPlaceholder == null)
            {
                m_textPlaceholder = new GUIStyle(GUI.skin.label);
                m_textPlaceholder.fontStyle = FontStyle.Italic;
                m_textPlaceholder.normal.textColor = Color.grey;
                m_textPlaceholder.alignment = TextAnchor.MiddleCenter;
            }

            text = EditorGUI.PasswordField(rect, text);

            if (string.IsNullOrEmpty(text))
            {
                EditorGUI.LabelField(rect, placeholder, m_textPlaceholder);
            }

            return text;
        }

        /// <summary>
        /// Splits the rect into a checkbox part and a label part. For example, width 200 and
        /// checkboxWidth 20 give a 20-wide toggle at x and a 180-wide label at x + 20.
        /// </summary>
        public static bool Toggle(Rect rect, string text, bool isChecked, float checkboxWidth)
        {
            float originalWidth = rect.width - checkboxWidth;

            rect.width = checkboxWidth;
            isChecked = EditorGUI.Toggle(rect, isChecked);

            rect.x += checkboxWidth;
            rect.width = originalWidth;
            EditorGUI.LabelField(rect, text);

            return isChecked;
        }

        public static bool BrowseButton()
        {
            return GUILayout.Button(CIRCLE_DOT, GUILayout.MaxWidth(21), GUILayout.MinHeight(20));
        }

        /// <summary>
        /// A full-width box with a height of 1, used as a horizontal separator.
        /// </summary>
        public static void Line()
        {
            if (m_lineStyle == null)
            {
                m_lineStyle = new GUIStyle("box");
                m_lineStyle.border.top = m_lineStyle.border.bottom = 1;
                m_lineStyle.margin.top = m_lineStyle.margin.bottom = 1;
                m_lineStyle.padding.top = m_lineStyle.padding.bottom = 1;
            }
            GUILayout.Box(GUIContent.none, m_lineStyle, GUILayout.ExpandWidth(true), GUILayout.Height(1));
        }

        /// <summary>
        /// A bold foldout that also toggles when its label is clicked.
        /// </summary>
        public static bool TitleFoldout(bool expanded, string text)
        {
            if (m_titleStyle == null)
            {
                m_titleStyle = new GUIStyle(EditorStyles.foldout);
                m_titleStyle.fontStyle = FontStyle.Bold;
            }

            expanded = EditorGUILayout.Foldout(expanded, text, true, m_titleStyle);

            return expanded;
        }

        /// <summary>
        /// Reserves at least the text width plus FOLDOUT_PADDING. It then draws the arrow with no
        /// label and draws the text as a separate label shifted right by that padding.
        /// </summary>
        public static bool Foldout(bool expanded, string text)
        {
            float width = EditorStyles.foldout.CalcSize(new GUIContent(text)).x + FOLDOUT_PADDING;
            Rect position = EditorGUILayout.GetControlRect(GUILayout.MinWidth(width));
            expanded = EditorGUI.Foldout(position, expanded, "", true);
            position.x += FOLDOUT_PADDING;
            EditorGUI.LabelField(position, text);
            return expanded;
        }

        /// <summary>
        /// Returns one GUIContent per string, in the same order.
        /// </summary>
        public static GUIContent[] CreateTempContents(string[] texts)
        {
            GUIContent[] contents = new GUIContent[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                contents[i] = new GUIContent(texts[i]);
            }
            return contents;
        }

        /// <summary>
        /// Values of 0 or more mean overridden, and negative values mean not overridden. Unchecking
        /// writes -1. Checking writes defaultValue, which is unboxed as float for Float properties
        /// and as int otherwise, so it must be boxed as that exact type. The value field appears
        /// only while the value is overridden.
        /// </summary>
        public static void NumericOverrideField(SerializedProperty property, object defaultValue, string tooltip = null, string displayName = null)
        {
            EditorGUILayout.BeginHorizontal();

            EditorGUI.BeginChangeCheck();

            // The mixed-value dash applies only to the toggle and is reset right after, so later
            // controls are not drawn as mixed.
            EditorGUI.showMixedValue = HasMixedNumericOverrides(property);

            bool wasOverriden = EditorGUILayout.Toggle(new GUIContent(displayName ?? property.displayName, tooltip ?? property.tooltip),
                                                       property.propertyType == SerializedPropertyType.Float ? property.floatValue >= 0 : property.intValue >= 0);
            EditorGUI.showMixedValue = false;

            if (EditorGUI.EndChangeCheck())
            {
                if (wasOverriden == false)
                {
                    if (property.propertyType == SerializedPropertyType.Float)
                    {
                        property.floatValue = -1f;
                    }
                    else
                    {
                        property.intValue = -1;
                    }
                }
                else
                {
                    if (property.propertyType == SerializedPropertyType.Float)
                    {
                        property.floatValue = (float)defaultValue;
                    }
                    else
                    {
                        property.intValue = (int)defaultValue;
                    }
                }
            }

            if (wasOverriden == true)
            {
                // Indent is set to zero so the field sits beside the toggle instead of being
                // indented again; the level is then restored.
                int previousIndentLevel = EditorGUI.indentLevel;

                EditorGUI.indentLevel = 0;

                EditorGUILayout.PropertyField(property, new GUIContent(""));

                EditorGUI.indentLevel = previousIndentLevel;
            }

            EditorGUILayout.EndHorizontal();
        }

        /// <summary>
        /// Compares only whether each target is overridden (0 or more), not the values. Targets 2.5
        /// and -1 count as mixed, but 2.5 and 7 do not. It returns false straight away for
        /// non-numeric properties or when all values match.
        /// </summary>
        private static bool HasMixedNumericOverrides(SerializedProperty property)
        {
            if (property.hasMultipleDifferentValues == false || (property.propertyType != SerializedPropertyType.Float && property.propertyType != SerializedPropertyType.Integer))
            {
                return false;
            }

            bool firstValue = property.propertyType == SerializedPropertyType.Float ? property.floatValue >= 0 : property.intValue >= 0;

            for (int i = 0; i < property.serializedObject.targetObjects.Length; i++)
            {
                // Reads each target through its own SerializedObject to get that target's value,
                // not the shared multi-edit value.
                SerializedProperty serializedPropertyComparison = new SerializedObject(property.serializedObject.targetObjects[i]).FindProperty(property.propertyPath);

                bool currentValue = serializedPropertyComparison.propertyType == SerializedPropertyType.Float ? serializedPropertyComparison.floatValue >= 0 : serializedPropertyComparison.intValue >= 0;

                if (firstValue != currentValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One link in a help box: its URL and its character range in the rich text.
        /// </summary>
        private class LinkInfo
        {
            public string URL;
            public int StartIndex;
            public int EndIndex;
        }
    }
}

// Stand-in for TextMeshPro's TMPro.TMP_Text: keeps its string, font, size, color and wrapping. Nothing is drawn: the layout
// behind preferredWidth/preferredHeight and textInfo is an estimate, every character an advance of half the font size and
// every line 1.2 times the font size high.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private const float k_AdvanceRatio = 0.5f;
        private const float k_LineHeightRatio = 1.2f;

        [SerializeField] protected string m_text = string.Empty;

        [SerializeField] protected TMP_FontAsset m_fontAsset;

        [SerializeField] protected float m_fontSize = 36f;

        [SerializeField] protected bool m_enableWordWrapping = true;

        private TMP_TextInfo m_TextInfo;

        private float m_PreferredWidth;

        private float m_PreferredHeight;

        /// <summary>The text as written, rich text tags included.</summary>
        public virtual string text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set { m_fontAsset = value; }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set { m_fontSize = value; }
        }

        /// <summary>Whether lines wrap at the width of the text's rectangle.</summary>
        public bool enableWordWrapping
        {
            get { return m_enableWordWrapping; }
            set { m_enableWordWrapping = value; }
        }

        /// <summary>The width of the longest line, unwrapped.</summary>
        public float preferredWidth
        {
            get
            {
                UpdateLayout();
                return m_PreferredWidth;
            }
        }

        /// <summary>The height of the lines, wrapped at the rectangle's width when wrapping is on.</summary>
        public float preferredHeight
        {
            get
            {
                UpdateLayout();
                return m_PreferredHeight;
            }
        }

        /// <summary>The characters and links of the text, laid out as it stands now.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                UpdateLayout();
                return m_TextInfo;
            }
        }

        /// <summary>Lays the text out again now.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            UpdateLayout();
        }

        // Lays the text out from its string, font size, wrapping and rectangle as they stand (each read, since any of them may have changed).
        private void UpdateLayout()
        {
            List<TMP_CharacterInfo> characters = new List<TMP_CharacterInfo>();
            List<TMP_LinkInfo> links = new List<TMP_LinkInfo>();
            Parse(m_text ?? string.Empty, characters, links);

            float advance = m_fontSize * k_AdvanceRatio;
            float lineHeight = m_fontSize * k_LineHeightRatio;
            Rect rect = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            bool wrap = m_enableWordWrapping && rect.width > 0f;

            // The unwrapped width of the longest line.
            float x = 0f;
            float widest = 0f;
            foreach (TMP_CharacterInfo ch in characters)
            {
                x = ch.character == '\n' ? 0f : x + advance;
                if (x > widest)
                    widest = x;
            }

            // Boxes from the rectangle's top left corner, wrapped when wrapping is on.
            int line = 0;
            x = 0f;
            float top = rect.y + rect.height;
            for (int i = 0; i < characters.Count; i++)
            {
                TMP_CharacterInfo ch = characters[i];
                if (ch.character != '\n' && wrap && x > 0f && x + advance > rect.width)
                {
                    line++;
                    x = 0f;
                }
                float width = ch.character == '\n' ? 0f : advance;
                ch.lineNumber = line;
                ch.bottomLeft = new Vector3(rect.x + x, top - (line + 1) * lineHeight, 0f);
                ch.topRight = new Vector3(rect.x + x + width, top - line * lineHeight, 0f);
                characters[i] = ch;
                if (ch.character == '\n')
                {
                    line++;
                    x = 0f;
                }
                else
                {
                    x += advance;
                }
            }

            int lineCount = characters.Count == 0 ? 0 : characters[characters.Count - 1].lineNumber + 1;
            for (int i = 0; i < links.Count; i++)
            {
                TMP_LinkInfo link = links[i];
                link.textComponent = this;
                links[i] = link;
            }

            m_TextInfo = new TMP_TextInfo(this)
            {
                characterCount = characters.Count,
                characterInfo = characters.ToArray(),
                linkCount = links.Count,
                linkInfo = links.ToArray()
            };
            m_PreferredWidth = widest;
            m_PreferredHeight = lineCount * lineHeight;
        }

        // Reads the shown characters and the links out of rich text: a tag (<b>, <color=#fff>, </size>...) shows nothing,
        // <br> is a line break, a <sprite...> is one character, and <link="ID">...</link> marks a link.
        private static void Parse(string source, List<TMP_CharacterInfo> characters, List<TMP_LinkInfo> links)
        {
            int openLink = -1;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '<')
                {
                    int end = source.IndexOf('>', i + 1);
                    string tag = end > i ? source.Substring(i + 1, end - i - 1) : null;
                    if (tag != null && IsTag(tag))
                    {
                        string name = tag.TrimStart('/').Split('=', ' ')[0].ToLowerInvariant();
                        bool closing = tag.StartsWith("/");
                        if (name == "br")
                        {
                            characters.Add(new TMP_CharacterInfo { character = '\n', index = i });
                        }
                        else if (name == "sprite" && !closing)
                        {
                            characters.Add(new TMP_CharacterInfo { character = '\u25A1', index = i });
                        }
                        else if (name == "link" && !closing)
                        {
                            CloseLink(links, openLink, characters.Count);
                            int equals = tag.IndexOf('=');
                            string id = equals >= 0 ? tag.Substring(equals + 1).Trim().Trim('"', '\'') : string.Empty;
                            links.Add(new TMP_LinkInfo { linkID = id, linkTextfirstCharacterIndex = characters.Count });
                            openLink = links.Count - 1;
                        }
                        else if (name == "link")
                        {
                            CloseLink(links, openLink, characters.Count);
                            openLink = -1;
                        }
                        i = end;
                        continue;
                    }
                }

                characters.Add(new TMP_CharacterInfo { character = c, index = i });
            }
            CloseLink(links, openLink, characters.Count);
        }

        private static bool IsTag(string tag)
        {
            string name = tag.StartsWith("/") ? tag.Substring(1) : tag;
            return name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '#');
        }

        private static void CloseLink(List<TMP_LinkInfo> links, int openLink, int characterCount)
        {
            if (openLink < 0)
                return;
            TMP_LinkInfo link = links[openLink];
            link.linkTextLength = characterCount - link.linkTextfirstCharacterIndex;
            links[openLink] = link;
        }
    }
}

// Stand-in for TextMeshPro's TMPro.TMP_TextInfo, TMP_CharacterInfo and TMP_LinkInfo: a text's characters and links as last laid out.
using UnityEngine;

namespace TMPro
{
    public class TMP_TextInfo
    {
        public TMP_Text textComponent;

        public int characterCount;

        public int linkCount;

        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];

        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }
    }

    public struct TMP_CharacterInfo
    {
        public char character;

        /// <summary>The character's index in the text as written, tags included.</summary>
        public int index;

        public int lineNumber;

        /// <summary>The character's box in the text's local space (origin at its RectTransform's pivot).</summary>
        public Vector3 bottomLeft;

        public Vector3 topRight;
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;

        /// <summary>The index of the link's first shown character in textInfo.characterInfo.</summary>
        public int linkTextfirstCharacterIndex;

        /// <summary>The number of shown characters in the link.</summary>
        public int linkTextLength;

        internal string linkID;

        /// <summary>The ID written in the link tag, as in &lt;link="ID"&gt;.</summary>
        public string GetLinkID()
        {
            return linkID ?? string.Empty;
        }
    }
}

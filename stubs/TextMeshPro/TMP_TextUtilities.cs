// Stand-in for TextMeshPro's TMPro.TMP_TextUtilities: finds the link under a screen position, from the text's estimated character boxes.
using UnityEngine;

namespace TMPro
{
    public static class TMP_TextUtilities
    {
        /// <summary>Returns the index in textInfo.linkInfo of the link whose characters hold the screen position, or -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null || text.rectTransform == null)
                return -1;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 local))
                return -1;

            TMP_TextInfo info = text.textInfo;
            for (int i = 0; i < info.linkCount; i++)
            {
                TMP_LinkInfo link = info.linkInfo[i];
                for (int c = link.linkTextfirstCharacterIndex; c < link.linkTextfirstCharacterIndex + link.linkTextLength; c++)
                {
                    TMP_CharacterInfo ch = info.characterInfo[c];
                    if (local.x >= ch.bottomLeft.x && local.x <= ch.topRight.x && local.y >= ch.bottomLeft.y && local.y <= ch.topRight.y)
                        return i;
                }
            }
            return -1;
        }
    }
}

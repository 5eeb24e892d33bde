// Stand-in for Febucci's Text Animator (Febucci.UI, Febucci.UI.Core): TextAnimatorPlayer, a typewriter on the TextMeshPro text of its object. ShowText puts the text there
// and reveals it a letter at a time on the engine stand-in's frames (a short wait per letter, a middle one after , ; : and a long one after . ! ?); once all is shown,
// or SkipTypewriter is called, onTextShowed is raised.
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.UI.Core
{
    public abstract class TAnimPlayerBase : MonoBehaviour
    {
        public UnityEvent onTextShowed = new UnityEvent();

        public float waitForNormalChars = 0.03f;
        public float waitLong = 0.6f;
        public float waitMiddle = 0.2f;

        string shownText = "";
        int visibleCharacters;
        float wait;
        bool typing;

        public void ShowText(string text)
        {
            shownText = text ?? "";
            var textComponent = GetComponent<TMPro.TMP_Text>();
            if (textComponent != null) textComponent.text = shownText;
            visibleCharacters = 0;
            wait = 0f;
            typing = true;
            if (shownText.Length == 0) SkipTypewriter();
        }

        public void SkipTypewriter()
        {
            if (!typing) return;
            typing = false;
            visibleCharacters = shownText.Length;
            onTextShowed.Invoke();
        }

        void Update()
        {
            if (!typing) return;
            wait -= Time.deltaTime;
            while (typing && wait <= 0f)
            {
                char shown = shownText[visibleCharacters++];
                if (visibleCharacters >= shownText.Length)
                    SkipTypewriter();
                else
                    wait += ".!?".IndexOf(shown) >= 0 ? waitLong : ",;:".IndexOf(shown) >= 0 ? waitMiddle : waitForNormalChars;
            }
        }
    }
}

namespace Febucci.UI
{
    public class TextAnimatorPlayer : Core.TAnimPlayerBase
    {
    }
}

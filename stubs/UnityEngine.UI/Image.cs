// Stand-in for Unity UI's UnityEngine.UI.Image: a sprite and its fill amount. Nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        private Sprite m_Sprite;

        [SerializeField] private float m_FillAmount = 1f;

        /// <summary>The sprite shown; null shows a plain rectangle of the color.</summary>
        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        /// <summary>How much of a filled image shows, from 0 to 1 (clamped).</summary>
        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }
    }
}

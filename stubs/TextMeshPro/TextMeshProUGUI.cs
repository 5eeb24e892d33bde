// Stand-in for TextMeshPro's TMPro.TextMeshProUGUI: a TMP_Text on a UI canvas.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}

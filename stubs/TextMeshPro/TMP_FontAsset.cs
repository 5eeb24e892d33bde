// Stand-in for TextMeshPro's TMPro.TMP_FontAsset: a font a text can be given. It holds no glyphs: text sizes are estimates.
namespace TMPro
{
    public class TMP_FontAsset : TMP_Asset
    {
    }
}

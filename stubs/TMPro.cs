// Stand-in for TextMeshPro: a label's text only.
namespace TMPro;

public class TextMeshProUGUI
{
    public string text { get; set; } = "";
}

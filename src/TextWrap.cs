using System.Text;
using UnityEngine;

// Setting text word-wraps it into the TextMesh on the same object, at most linelength characters a
// line (a longer word keeps a line to itself). Line breaks in the text are kept.
public class TextWrap : MonoBehaviour
{
    public int linelength = 40;

    string _text = string.Empty;

    public string text {
        get { return _text; }
        set {
            _text = value;
            GetComponent<TextMesh>().text = Wrap(value, linelength);
        }
    }

    static string Wrap(string s, int width)
    {
        StringBuilder sb = new StringBuilder();
        string[] paragraphs = s.Split('\n');
        for (int p = 0; p < paragraphs.Length; p++) {
            if (p > 0) sb.Append('\n');
            int linelen = 0;
            foreach (string word in paragraphs[p].Split(' ')) {
                if (word.Length == 0) continue;
                if (linelen > 0 && linelen + 1 + word.Length > width) {
                    sb.Append('\n');
                    linelen = 0;
                }
                if (linelen > 0) {
                    sb.Append(' ');
                    linelen++;
                }
                sb.Append(word);
                linelen += word.Length;
            }
        }
        return sb.ToString();
    }
}

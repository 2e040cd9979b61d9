using System.Text;

namespace FlowDesk.Core.Search;

public static class SearchText
{
    private const string InitialConsonants = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";

    /// <summary>
    /// Compatibility composition (form KC) first, so full-width and decomposed text compare alike,
    /// then invariant lower case.
    /// </summary>
    public static string Normalize(string value) => value.Normalize(NormalizationForm.FormKC).ToLowerInvariant();

    /// <summary>
    /// Each precomposed Hangul syllable becomes its initial consonant: "한글 Report.txt" gives
    /// "ㅎㄱ report.txt". Every syllable block holds 21 × 28 = 588 code points.
    /// </summary>
    public static string GetInitialConsonants(string value)
    {
        var characters = Normalize(value).ToCharArray();
        for (var index = 0; index < characters.Length; index++)
        {
            if (characters[index] is >= '\uAC00' and <= '\uD7A3')
                characters[index] = InitialConsonants[(characters[index] - '\uAC00') / 588];
        }
        return new string(characters);
    }
}

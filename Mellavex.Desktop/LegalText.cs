/*
 * Maps a few exact stored sentences that state a 3-day period to their 7-day wording. Any other
 * text, including null, is returned unchanged, so only exact matches are rewritten.
 */
namespace Mellavex.Desktop {
public static class LegalText {
    public static string Current(string text) {
        if (text == null) return null;
        if (text == "İnceleyip 3 Gün içinde beyanda bulunmak istiyorum.") return "İnceleyip 7 Gün içinde beyanda bulunmak istiyorum.";
        if (text == "İnceleyip 3 gün içinde ") return "İnceleyip 7 gün içinde ";
        if (text == " 'nun tebliğ tarihinden itibaren 3 gün içinde müracaat etmediği ve kararını tarafıma bildirmediği, bu nedenle teklifi reddetmiş sayıldığı anlaşılmıştır.\t\n   \r\n") return text.Replace("3 gün", "7 gün");
        if (text == " 'nun ise tebliğ tarihinden itibaren 3 gün içerisinde müracaat etmediğinden reddetmiş sayıldığı ") return text.Replace("3 gün", "7 gün");
        return text;
    }
}
}

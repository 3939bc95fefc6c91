using System;
using Mellavex.Desktop;
using Xunit;

namespace Mellavex.Tests {
 /// <summary>The engine's text hooks (M19) and the identity check of the party form (M6).</summary>
 public class TextRuleTests {
  [Fact]
  public void IdentityChecksumLengthLeadingZeroAndDigits() {
   // The second one takes the negative branch of the tenth-digit sum: 1*7-36 = -29 gives 1.
   foreach (var value in new[] { "10000000078", "19090909018" }) Assert.True(EntryForms.IsValidIdentity(value), value);
   foreach (var value in new[] { null, "", "1000000007", "100000000780", "00000000000", "10000000068", "10000000079", "1000000007a", "1000000007٨" }) Assert.False(EntryForms.IsValidIdentity(value), value);
  }

  [Fact]
  public void LegalTextSwapsOnlyTheExactOldWordings() {
   Assert.Null(LegalText.Current(null));
   Assert.Equal("İnceleyip 7 Gün içinde beyanda bulunmak istiyorum.", LegalText.Current("İnceleyip 3 Gün içinde beyanda bulunmak istiyorum."));
   Assert.Equal("İnceleyip 7 gün içinde ", LegalText.Current("İnceleyip 3 gün içinde "));
   const string refused = " 'nun tebliğ tarihinden itibaren 3 gün içinde müracaat etmediği ve kararını tarafıma bildirmediği, bu nedenle teklifi reddetmiş sayıldığı anlaşılmıştır.\t\n   \r\n";
   Assert.Equal(refused.Replace("3 gün", "7 gün"), LegalText.Current(refused));
   Assert.Equal(" 'nun ise tebliğ tarihinden itibaren 7 gün içerisinde müracaat etmediğinden reddetmiş sayıldığı ", LegalText.Current(" 'nun ise tebliğ tarihinden itibaren 3 gün içerisinde müracaat etmediğinden reddetmiş sayıldığı "));
   foreach (var other in new[] { "İnceleyip 3 gün içinde", refused.TrimEnd(), "Görüşme 3 gün sonra." }) Assert.Equal(other, LegalText.Current(other));
  }

  [Fact]
  public void NormalizeValuesShortensTheCityOnlyForAProsecutorsOffice() {
   const string markers = "XXAdXX]XXDosyaSehirXX]XXSavcilikYadaMahkemeXX";
   Assert.Equal("Ali]Ankara]Ankara Cumhuriyet Başsavcılığı", DocumentFields.NormalizeValues(markers, "Ali] Ankara Cumhuriyet Başsavcılığı ]Ankara Cumhuriyet Başsavcılığı"));
   // Case is ignored (Mono folds no Turkish I, so only C and B differ here).
   Assert.Equal("Ali]bursa]Bursa Cumhuriyet Başsavcılığı", DocumentFields.NormalizeValues(markers, "Ali]bursa cumhuriyet başsavcılığı]Bursa Cumhuriyet Başsavcılığı"));
   // A court office, a count mismatch, a missing marker or a missing list leaves the values as they came.
   foreach (var (names, values) in new[] { (markers, "Ali]Ankara Cumhuriyet Başsavcılığı]Ankara 1. Asliye Ceza Mahkemesi"), (markers, "Ankara Cumhuriyet Başsavcılığı]Ankara Cumhuriyet Başsavcılığı"), ("XXAdXX]XXDosyaSehirXX]XXMahkemeXX", "Ali]Ankara Cumhuriyet Başsavcılığı]Ankara Cumhuriyet Başsavcılığı"), (null, "Ali"), (markers, null) })
    Assert.Equal(values, DocumentFields.NormalizeValues(names, values));
  }

  [Fact]
  public void JoinIdsNormalisesNumbersAndRefusesText() {
   Assert.Equal("7,12", NotificationWorkflow.JoinIds(new[] { "007", " 12" }));
   Assert.Equal("", NotificationWorkflow.JoinIds(new string[0]));
   Assert.Throws<FormatException>(() => NotificationWorkflow.JoinIds(new[] { "1", "1 OR 1=1" }));
  }
 }
}

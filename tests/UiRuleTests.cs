/*
 * Checks three UI rules on bare forms, without the main windows. The first is UiNotice.Create's
 * button order, its Enter and Escape mapping and its banner colour. The second is WindowPolicy.Fit
 * shrinking a form into an area and switching on scrolling. The third is Brand refusing asset
 * names that carry a path; that test writes brand.xml into RuntimeHost.Root and always deletes it
 * afterwards.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Mellavex.Desktop;
using Xunit;

namespace Mellavex.Tests {
 /// <summary>Styled notices (M20), window fitting and brand settings (M23).</summary>
 public class UiRuleTests {
  [Fact]
  public void NoticeButtonsEnterEscapeAndSuccessColour() {
   // Each tuple gives the expected button results from left to right, then the Enter result, then
   // the Escape result. With YesNoCancel, Enter gives Cancel but Escape gives No.
   foreach (var (buttons, order, enter, escape) in new[] {
     (MessageBoxButtons.OK, new[] { DialogResult.OK }, DialogResult.OK, DialogResult.OK),
     (MessageBoxButtons.YesNo, new[] { DialogResult.No, DialogResult.Yes }, DialogResult.No, DialogResult.No),
     (MessageBoxButtons.YesNoCancel, new[] { DialogResult.Cancel, DialogResult.No, DialogResult.Yes }, DialogResult.Cancel, DialogResult.No) }) {
    using (var form = UiNotice.Create("Devam edilsin mi?", "Soru", buttons, MessageBoxIcon.Question)) {
     var row = form.Controls.OfType<FlowLayoutPanel>().Single();
     Assert.Equal(string.Join(" ", order), string.Join(" ", row.Controls.OfType<Button>().Select(button => button.DialogResult)));
     Assert.Equal(enter, form.AcceptButton.DialogResult); Assert.Equal(escape, form.CancelButton.DialogResult);
    }
   }
   // The success word turns even an error notice green.
   foreach (var (message, colour) in new[] { ("Kayıt başarıyla tamamlandı.", CorporateUi.Success), ("Kayıt yapılamadı.", CorporateUi.Danger) })
    using (var form = UiNotice.Create(message, "Sonuç", MessageBoxButtons.OK, MessageBoxIcon.Error)) Assert.Equal(colour, form.Controls.OfType<Label>().Single().BackColor);
  }

  [Fact]
  public void FitClampsALargeFormInsideTheArea() {
   // The 700x500 form with a 600x450 minimum fits the 400x300 area at neither size, so Fit must
   // lower the minimum as well as the size.
   using (var form = new Form { Size = new Size(700, 500), MinimumSize = new Size(600, 450), StartPosition = FormStartPosition.Manual }) {
    var client = form.ClientSize; var area = new Rectangle(100, 50, 400, 300);
    WindowPolicy.Fit(form, area);
    // Windows keeps a form at its minimum size, so the minimum must fit the area too (Mono does not enforce it).
    Assert.True(area.Contains(form.Bounds), form.Bounds.ToString()); Assert.True(area.Size.Width >= form.MinimumSize.Width && area.Size.Height >= form.MinimumSize.Height);
    // The client size taken before fitting becomes the scroll minimum, so content laid out for the
    // old size can still be reached by scrolling.
    Assert.True(form.AutoScroll); Assert.Equal(client, form.AutoScrollMinSize);
   }
  }

  [Fact]
  public void BrandRefusesAnAssetNameWithAPath() {
   var path = Path.Combine(RuntimeHost.Root, "brand.xml");
   try {
    File.WriteAllText(path, "<brand><icon>../mellavex.ico</icon><logo>assets/logo.png</logo><productLogo>urun.png</productLogo></brand>");
    // A name with ../ or with a folder prefix throws when it is read, while a bare file name is
    // returned unchanged.
    Assert.Throws<InvalidDataException>(() => Brand.IconFile);
    Assert.Throws<InvalidDataException>(() => Brand.LogoFile);
    Assert.Equal("urun.png", Brand.ProductLogoFile);
   } finally { File.Delete(path); }
  }
 }
}

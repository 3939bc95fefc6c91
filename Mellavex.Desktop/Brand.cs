using System.Drawing;
using System.IO;
using System.Xml;
namespace Mellavex.Desktop {
 public static class Brand {
  public static string ProductName{get{return Read("product","Uzlaştırmacı Asistanı");}}
  public static string Publisher{get{return Read("publisher","Mellavex Yazılım");}}
  public static string Copyright{get{return Read("copyright","© 2026 Mellavex Yazılım — Av. Deniz Örnek");}}
  public static string ApplicationId{get{return Read("applicationId","DalvaTro.UzlastirmaciAsistani");}}
  public static string LogoFile{get{return Asset("logo","logo.png");}}
  public static string IconFile{get{return Asset("icon","mellavex.ico");}}
  public static string ProductLogoFile{get{return Asset("productLogo","product-logo.png");}}
  /// <summary>
  /// The value must be a bare file name, so a value like "..\x.png" is rejected.
  /// </summary>
  static string Asset(string key,string fallback){var value=Read(key,fallback);if(Path.GetFileName(value)!=value||value.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new InvalidDataException("Invalid brand asset filename");return value;}
  /// <summary>
  /// brand.xml is reread on every access. A missing file or a blank element gives the fallback.
  /// </summary>
  static string Read(string key,string fallback){var path=Path.Combine(RuntimeHost.Root,"brand.xml");if(!File.Exists(path))return fallback;var document=new XmlDocument{XmlResolver=null};using(var reader=XmlReader.Create(path,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))document.Load(reader);var node=document.SelectSingleNode("/brand/"+key);return node!=null&&!string.IsNullOrWhiteSpace(node.InnerText)?node.InnerText:fallback;}
  /// <summary>
  /// Colours are read once at type initialisation, so an unparsable colour fails the first use of
  /// Brand.
  /// </summary>
  public static readonly Color Navy=ColorTranslator.FromHtml(Read("navy","#14253F"));
  public static readonly Color Primary=ColorTranslator.FromHtml(Read("primary","#338DD1"));
  public static readonly Color Selection=ColorTranslator.FromHtml(Read("selection","#DCEFFA"));
  public static readonly Color Background=ColorTranslator.FromHtml(Read("background","#F4F7FA"));
  public static readonly Color Ink=ColorTranslator.FromHtml(Read("text","#263445"));
  public static readonly Color Error=ColorTranslator.FromHtml(Read("error","#C62828"));
 }
}

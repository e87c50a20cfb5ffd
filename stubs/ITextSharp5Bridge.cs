// Bridge, not project code: Program.cs is written against iTextSharp 5, which is not served.
// The served iTextSharp.LGPLv2.Core 3.8.1 has the same namespaces but spells a few members
// differently or takes float where Program.cs passes double. Each member here hands the call
// on to that package unchanged, so Program.cs's calls stay as written.
using iTextSharp.text.pdf;

namespace iTextSharp.text
{
  /// <summary>A WMF picture, as the package's ImgWmf.</summary>
  public class ImgWMF : ImgWmf
  {
    public ImgWMF(byte[] content) : base(content) {
    }
  }

  /// <summary>The family names that Font.FontFamily offers, as the package's FontFactory names them.</summary>
  public sealed class FontFamilyNames
  {
    public string TIMES_ROMAN => FontFactory.TIMES_ROMAN;
  }

  public static class ITextSharp5Bridge
  {
    extension(Font)
    {
      public static FontFamilyNames FontFamily => new FontFamilyNames();
    }

    extension(BaseColor)
    {
      public static BaseColor DARK_GRAY => BaseColor.DarkGray;
    }

    extension(PdfContentByte canvas)
    {
      public void SetRGBColorStroke(int red, int green, int blue) => canvas.SetRgbColorStroke(red, green, blue);
      public void SetRGBColorFill(int red, int green, int blue) => canvas.SetRgbColorFill(red, green, blue);
      public void ResetRGBColorStroke() => canvas.ResetRgbColorStroke();
      public void ResetRGBColorFill() => canvas.ResetRgbColorFill();
      public void SetLineWidth(double width) => canvas.SetLineWidth((float)width);
      public void Circle(double x, double y, double radius) => canvas.Circle((float)x, (float)y, (float)radius);
      public void Rectangle(double x, double y, double width, double height) => canvas.Rectangle((float)x, (float)y, (float)width, (float)height);
    }
  }
}

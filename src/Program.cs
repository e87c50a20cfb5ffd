/*
 * Reads an XML index file from an input folder, repairs its text until XmlDocument accepts it,
 * loads it into a NevroReport.NevroReportClass, and writes an A4 PDF report with iTextSharp. Main
 * first fills the static fonts, colours and culture fields, which the cell helpers, FootGenerator
 * and DrawingBoard all read, so those must be set before any table or drawing work. Control then
 * runs through the sanitising loop (RemoveInvalidXmlChars, then ReplaceSpecialChars on each
 * XmlException) and the recursive ComputeNode, which loads the binary sample files through
 * ParseBinToXY and ParseBinToY. After that Main builds the header tables, draws the measurement
 * graphs and the ECG strips on millimetre paper with DrawingBoard, and closes the document, at
 * which point FootGenerator writes the total page count.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;


namespace ConsoleApplication1
{
  class Program
  {
    /// <summary>
    /// Main builds both fonts on bfTimes, at 11 pt and 9 pt. Every cell helper reads times, so the
    /// helpers only work after Main has set it.
    /// </summary>
    static Font times,timessmall;
    /// <summary>
    /// Times Roman with the CP1250 encoding, not embedded. FootGenerator and DrawingBoard use it
    /// for text written straight onto the page content.
    /// </summary>
    static BaseFont bfTimes;
    /// <summary>
    /// Main sets this to -7. Each cell helper uses it as top padding, which moves the cell's text
    /// upward inside its fixed or minimum height.
    /// </summary>
    static int negativeTopCellPadding;
    /// <summary>
    /// Set once in Main. WhiteColor fills the logo and date row; the light blue ones fill the label
    /// and value cells of the info tables.
    /// </summary>
    static BaseColor WhiteColor,LightBlueColor1,LightBlueColor2,LightBlueColor3;
    /// <summary>
    /// An RGB triple that Main sets to {204,0,0}. DrawAnnotation and the dashed line that opens
    /// each ECG recording read it.
    /// </summary>
    static int[] accentColor;
    /// <summary>
    /// Holds the thread culture from before Main switches to "en". drawTopAxis formats timestamps
    /// with it, so dates follow the machine's format while number parsing and printing use "en".
    /// </summary>
    static CultureInfo startCulture;

    /// <summary>
    /// Adds one right-aligned label cell. FixedHeight (15 pt by default) keeps every row the same
    /// height and clips any text that needs more room.
    /// </summary>
    static void insertRightAligned(String text, PdfPTable table, BaseColor color, Boolean Border = true, float height = 15) {
      var cell = new PdfPCell();
      cell.AddElement(new Paragraph(text, times) { Alignment = Element.ALIGN_RIGHT });
      cell.HorizontalAlignment = PdfPCell.ALIGN_RIGHT;
      cell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
      cell.FixedHeight = height;
      cell.PaddingTop = negativeTopCellPadding;
      cell.BackgroundColor = color;
      if (!Border) {
        cell.Border = Rectangle.NO_BORDER;
      }
      table.AddCell(cell);
    }

    /// <summary>
    /// Same as insertLeftAligned, but it sets MinimumHeight instead of FixedHeight. Long values
    /// such as event names or file names then grow the row rather than being clipped.
    /// </summary>
    static void insertLeftAlignedWrap(String text, PdfPTable table, BaseColor color, Boolean Border = true, float height = 15) {
      var cell = new PdfPCell();
      cell.AddElement(new Paragraph(text, times));
      cell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
      cell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
      cell.NoWrap = false;
      cell.MinimumHeight = height;
      cell.PaddingTop = negativeTopCellPadding;
      cell.BackgroundColor = color;
      if (!Border) {
        cell.Border = Rectangle.NO_BORDER;
      }
      table.AddCell(cell);
    }

    /// <summary>
    /// Adds one left-aligned value cell of fixed height. It pairs with insertRightAligned to fill
    /// the two columns of a label/value row.
    /// </summary>
    static void insertLeftAligned(String text, PdfPTable table, BaseColor color, Boolean Border = true, float height = 15) {
      var cell = new PdfPCell();
      cell.AddElement(new Paragraph(text, times));
      cell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
      cell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
      cell.FixedHeight = height;
      cell.PaddingTop = negativeTopCellPadding;
      cell.BackgroundColor = color;
      if (!Border) {
        cell.Border = Rectangle.NO_BORDER;
      }
      table.AddCell(cell);
    }

    /// <summary>
    /// No height is set here, so the row grows to fit the text. Main uses this for multi-line
    /// comments.
    /// </summary>
    static void insertParagraph(String text, PdfPTable table, BaseColor color, Boolean Border = true) {
      var cell = new PdfPCell();
      cell.AddElement(new Paragraph(text, times));
      cell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
      cell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
      cell.PaddingTop = negativeTopCellPadding;
      cell.BackgroundColor = color;
      if (!Border) {
        cell.Border = Rectangle.NO_BORDER;
      }
      table.AddCell(cell);
    }

    /// <summary>
    /// Adds a spacer cell that holds a single space and has no border by default. Main adds these
    /// in pairs or triples so that each table row is complete, and with a height of 1 as thin
    /// separators.
    /// </summary>
    static void insertEmptyCell(PdfPTable table, Boolean Border = false, float height = 10) {
      var cell = new PdfPCell();
      cell.AddElement(new Phrase(" ", times));
      cell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
      cell.FixedHeight = height;
      cell.PaddingTop = negativeTopCellPadding;
      if (!Border) {
        cell.Border = Rectangle.NO_BORDER;
      }
      table.AddCell(cell);
    }



    /// <summary>
    /// A page event that draws the top band of every page: the current page number followed by a
    /// shared template that receives the total page count only when the document closes.
    /// </summary>
    class FootGenerator : PdfPageEventHelper
    {
      /// <summary>
      /// A 15 x 8 pt template. Every page shows this one object, so the count written into it in
      /// OnCloseDocument appears on all pages at once.
      /// </summary>
      PdfTemplate total;

      public override void OnOpenDocument(PdfWriter writer, Document document) {
        // Created when the document opens, so that it exists before the first OnEndPage uses it.
        total = writer.DirectContent.CreateTemplate(15, 8);

      }

      public override void OnEndPage(PdfWriter writer, Document document) {
        // Two cells in a table locked to 40 pt. The widths 24:20 give about 21.8 pt to "n /" and
        // about 18.2 pt to the total.
        PdfPTable table = new PdfPTable(2);

          try
          {
            table.SetWidths(new int[] { 24, 20 });

            table.TotalWidth = 40;
            table.LockedWidth = true;
            table.DefaultCell.FixedHeight = 6;

            table.DefaultCell.Border = PdfPCell.NO_BORDER;

            // PageNumber is the page being finished, so page 3 shows "3 /".
            Paragraph pageNumber = new Paragraph(String.Format("{0} /", writer.PageNumber)) { Font = { Size = 6 } };
            pageNumber.Font.SetFamily(iTextSharp.text.Font.FontFamily.TIMES_ROMAN.ToString());
            PdfPCell cell = new PdfPCell(pageNumber);
            cell.Border = PdfPCell.BOTTOM_BORDER;
            cell.HorizontalAlignment = PdfPCell.ALIGN_RIGHT;
            cell.VerticalAlignment = PdfPCell.ALIGN_TOP;
            table.AddCell(cell);

            // Wraps the template in an image so that the still-empty total can sit in a table
            // cell.
            table.AddCell(
                new PdfPCell(iTextSharp.text.Image.GetInstance(total))
                {
                  Border = PdfPCell.BOTTOM_BORDER,
                  HorizontalAlignment = PdfPCell.ALIGN_LEFT,
                  VerticalAlignment = PdfPCell.ALIGN_TOP
                });

            // The graph code leaves its own stroke and fill colours on DirectContent. Resetting
            // them here keeps the cell borders from taking those colours.
            writer.DirectContent.ResetRGBColorStroke();
            writer.DirectContent.ResetRGBColorFill();
            // Writes the single row with its top-left corner 35 pt left of the right page edge, at
            // the top edge of the page.
            table.WriteSelectedRows(0, 2, document.PageSize.Width - 35, document.PageSize.Height, writer.DirectContent);

            writer.DirectContent.SetColorFill(BaseColor.DARK_GRAY);
            writer.DirectContent.SetFontAndSize(Program.bfTimes, 7);
            writer.DirectContent.BeginText();
            // Centred title in 7 pt, placed 7 pt below the top edge.
            writer.DirectContent.ShowTextAligned(PdfContentByte.ALIGN_CENTER, "ECG automatic report", document.PageSize.Width / 2, document.PageSize.Height - 7, 0); 
            writer.DirectContent.EndText();
           
          }
          catch (DocumentException de)
          {
            Console.Write(de.Message);
          }
        }

      public override void OnCloseDocument(PdfWriter writer, Document document) {
        // At close, PageNumber is one past the last page, so a 5-page report gives 6 - 1 = "5".
        Phrase p = new Phrase((writer.PageNumber - 1).ToString());
        p.Font.Size = 6;
        p.Font.SetFamily(iTextSharp.text.Font.FontFamily.TIMES_ROMAN.ToString());

        // Writes the count at the template's origin, left aligned. Every page that holds the
        // template then shows it.
        ColumnText.ShowTextAligned(total, Element.ALIGN_LEFT,
            p, 0, 0, 0);
      }
    }



    /// <summary>
    /// Maps data coordinates into a box on a PdfContentByte and draws lines, dots, text, axes and a
    /// millimetre grid there. offsetX and maxX are the left and right edges in points. offsetY and
    /// maxY are distances from the page top to the box's top and bottom edges.
    /// </summary>
    class DrawingBoard
    {
      public Document doc;
      public PdfContentByte canvas;

      public double offsetX, offsetY;
      public double maxX, maxY;
      public double widthMin,widthMax,heightMin,heightMax;

      public double normalWidth;

      /// <summary>
      /// Multiplies every line width and dot radius, so a size of 1 is drawn as 0.24 pt.
      /// </summary>
      double scalingFactorLine=0.240;

      /// <summary>
      /// Grid colours used by NewMeasurementPage: the dark one for every fifth millimetre, the
      /// light one for all others.
      /// </summary>
      int[] RGBdarkLine = new int[] { 124, 219, 247 };
      int[] RGBlightLine = new int[] { 198, 236, 247 };

      public DrawingBoard(Document doc, PdfContentByte canvas, double offX, double offY, double maxX, double maxY, double widthMin, double widthMax, double heightMin, double heightMax, double normalWidth) {
        this.doc = doc;
        this.canvas = canvas;

        this.offsetX = offX; 
        this.offsetY = offY;

        this.maxX = maxX;
        this.maxY = maxY;

        this.widthMin = widthMin;
        this.widthMax = widthMax;
        this.heightMin = heightMin;
        this.heightMax = heightMax;
        this.normalWidth = normalWidth;
      }

      /// <summary>
      /// Maps widthMin to offsetX and widthMin + normalWidth to maxX; the span comes from
      /// normalWidth, not widthMax. For example, offsetX 20, maxX 585, widthMin 0 and normalWidth
      /// 600 place pos 300 at 20 + 0.5 * 565 = 302.5.
      /// </summary>
      private double PosX(double pos) {

        return offsetX + (pos - widthMin) / normalWidth * (maxX - offsetX);
      }

      /// <summary>
      /// Maps heightMin to the box bottom (page height - maxY) and heightMax to the top (page
      /// height - offsetY). With page 842, offsetY 41 and maxY 139, heightMin lands at 703 and
      /// heightMax at 801.
      /// </summary>
      private double PosY(double pos) {

        return doc.PageSize.Height - maxY + (pos - heightMin) / (heightMax - heightMin) * (maxY - offsetY);
      }

      /// <summary>
      /// Draws one segment. Fill is set as well as stroke so that any text drawn afterwards on this
      /// canvas uses the same colour.
      /// </summary>
      internal void DrawLine(double x0, double y0, double x1, double y1, int R = 0, int G = 0, int B = 0, double size = 1) {
        canvas.SetRGBColorFill(R, G, B);
        canvas.SetRGBColorStroke(R, G, B);
        canvas.SetLineWidth(size * scalingFactorLine);

        canvas.MoveTo(PosX(x0), PosY(y0));
        canvas.LineTo(PosX(x1), PosY(y1));
        canvas.Stroke();
      }

      /// <summary>
      /// Draws a polyline and starts a new subpath wherever consecutive x values jump by more than
      /// 40 data units, so gaps in the data stay open. For x = 10, 20, 70, 20 + 40 &lt; 70, so the
      /// stroke ends at 20 and a fresh one starts at 70. An empty x still sets the colours before
      /// returning.
      /// </summary>
      internal void DrawLine(double[] x, double[] y, int R = 0, int G = 0, int B = 0, double size = 1) {
        canvas.SetRGBColorFill(R, G, B);
        canvas.SetRGBColorStroke(R, G, B);
        canvas.SetLineWidth(size * scalingFactorLine);
        if (x.Length < 1) return;
        canvas.MoveTo(PosX(x[0]), PosY(y[0]));
        for (int i = 1; i < x.Length; i++) {
          if (x[i - 1] + 40 < x[i]) {
            canvas.Stroke();
            canvas.MoveTo(PosX(x[i]), PosY(y[i]));
          }
          canvas.LineTo(PosX(x[i]), PosY(y[i]));
        }
        canvas.Stroke();
      }

      /// <summary>
      /// Plots samples taken at the given frequency: sample i sits at time refPulse + i /
      /// frequency. With 250 Hz and refPulse 0.2, sample 500 lands at 2.2 s. Runs of samples equal
      /// to errorValue are left out by ending the stroke and moving to the next good sample.
      /// </summary>
      internal void DrawECG(double refPulse, double frequency, double[] y, int R = 0, int G = 0, int B = 0, double size = 1, double errorValue = 100000000000, double offset=0) {
        canvas.SetRGBColorFill(R, G, B);
        canvas.SetRGBColorStroke(R, G, B);
        canvas.SetLineWidth(size * scalingFactorLine);
        if (y.Length < 1) return;
        // The path starts at the first sample's point. The loop's LineTo for i = 0 then goes to
        // that same point.
        canvas.MoveTo(PosX(refPulse), PosY(y[0]));

        for (int i = 0; i < y.Length; i++) {
          if (y[i] == errorValue) {
            // Skips forward over the whole run of error values. It stops at the last index, so a
            // run that reaches the end leaves i there and no new subpath starts.
            while (i < y.Length - 1 && y[i] == errorValue) {
              i++;
            }
            canvas.Stroke();
            if (i < y.Length - 1)
              canvas.MoveTo(PosX(refPulse + i / frequency), PosY(y[i]));
          } else {
            canvas.LineTo(PosX(refPulse + i / frequency), PosY(y[i]));
          }
        }

        canvas.Stroke();

        // Writes the elapsed-time label just past the strip's right end, 0.1 s after its last
        // sample: minutes 5 pt above the zero line and seconds 3 pt below it.
        canvas.SetColorFill(BaseColor.DARK_GRAY);
        canvas.SetFontAndSize(bfTimes, 10);
        canvas.BeginText();
        string minutes="";
        // Rounds to whole seconds before splitting. An offset of 125.4 gives 125, so "2min " and
        // "5 s". For -125, Ceiling(-2.08) gives "-2min " and -125 % 60 gives "-5 s". Magnitudes
        // under 60 leave the minutes empty.
        if (Math.Abs(Math.Round(offset)) >= 60) {
          if (offset >= 0.0) {
            minutes = Math.Floor(Math.Round(offset) / 60) + "min ";
          } else {
            minutes = Math.Ceiling(Math.Round(offset) / 60) + "min ";
          }
        }
        string seconds = (Math.Round(offset) % 60) + " s";
        canvas.ShowTextAligned(PdfContentByte.ALIGN_LEFT, minutes, (float)PosX(refPulse + 0.1 + y.Length / frequency), (float)PosY(0) + 5, 0);
        canvas.ShowTextAligned(PdfContentByte.ALIGN_LEFT, seconds, (float)PosX(refPulse + 0.1 + y.Length / frequency), (float)PosY(0) - 3, 0);
        canvas.EndText();
      }

      /// <summary>
      /// The radius is size * 0.24 in points, not data units, so dots keep their size whatever the
      /// data ranges are.
      /// </summary>
      internal void DrawDot(double x0, double y0, int R = 0, int G = 0, int B = 0, double size = 1) {
        canvas.SetRGBColorFill(R, G, B);
        canvas.SetRGBColorStroke(R, G, B);
        canvas.SetLineWidth(scalingFactorLine);
        canvas.Circle(PosX(x0), PosY(y0), size * scalingFactorLine);
        canvas.FillStroke();
      }

      /// <summary>
      /// Marks a data x with a 2 pt accent-coloured vertical line from y + 15 to y + 55 and centres
      /// the text at y. The line width here is not scaled by scalingFactorLine.
      /// </summary>
      internal void DrawAnnotation(double x, double y, String text) {
        //line
        canvas.SetRGBColorStroke(accentColor[0], accentColor[1], accentColor[2]);
        canvas.SetLineWidth(2);
        canvas.MoveTo(PosX(x), PosY(y + 55));
        canvas.LineTo(PosX(x), PosY(y + 15));
        canvas.Stroke();

        //text
        canvas.SetColorFill(BaseColor.DARK_GRAY);
        canvas.SetFontAndSize(bfTimes, 8);
        canvas.BeginText();
        canvas.ShowTextAligned(PdfContentByte.ALIGN_CENTER, text, (int)PosX(x), (int)PosY(y), 0);
        canvas.EndText();
      }

      /// <summary>
      /// Draws one page of ECG paper: millimetre grid, tick marks every 0.1 s and every second,
      /// second labels, the scale label and the patient name. It expects a board whose data units
      /// are millimetres from the bottom-left corner, as Main's DB1 is. percentageOfPage shortens
      /// only the number of lines drawn, so the grid grows up from the bottom and leaves the top of
      /// the page free.
      /// </summary>
      internal void NewMeasurementPage(double mmOnPageHeight, double mmOnPageWidth, double mvHeight, double secondWidth, double refPulse, NevroReport.NevroReportClass report=null, double percentageOfPage=100, Boolean newPage=true) {
        if (newPage) {
          doc.NewPage();
        }
        // For example, 290 mm at 58.4 % leaves about 169 mm of grid.
        mmOnPageHeight = mmOnPageHeight * percentageOfPage / 100;
        canvas.SetColorFill(BaseColor.DARK_GRAY);
        canvas.SetFontAndSize(bfTimes, 8);
        //mm lines
        for (int i = 5; i < mmOnPageHeight - 5; i++) {
          if (i % 5 == 0) {
            DrawLine(0, i, mmOnPageWidth, i, RGBdarkLine[0], RGBdarkLine[1], RGBdarkLine[2], 1);
          } else {
            DrawLine(0, i, mmOnPageWidth, i, RGBlightLine[0], RGBlightLine[1], RGBlightLine[2], 1);
          }
        }
        // Vertical lines every millimetre across the whole width, running through the 5 mm margin
        // bands top and bottom.
        for (int i = 0; i < mmOnPageWidth; i++) {
          if (i % 5 == 0) {
            DrawLine(i, 5, i, mmOnPageHeight - 5, RGBdarkLine[0], RGBdarkLine[1], RGBdarkLine[2], 1);
          } else {
            DrawLine(i, 5, i, mmOnPageHeight - 5, RGBlightLine[0], RGBlightLine[1], RGBlightLine[2], 1);
          }
        }
        //sec tics
        double secondsFirst = 1.8 + secondWidth * refPulse * 10;
        // Short ticks every secondWidth mm (0.1 s) in the bands between 5 mm and 2 mm at the
        // bottom and the top.
        for (double i = secondsFirst; i < mmOnPageWidth; i += secondWidth) {
          if (i - secondsFirst != 10 * secondWidth) {
            DrawLine(i, mmOnPageHeight - 5, i, mmOnPageHeight - 2);
            DrawLine(i, 5, i, 2);
          }
        }

        int seconds = 0;
        // Long ticks every 10 * secondWidth mm, that is every second, labelled "0s", "1s" and so
        // on below the bottom band and inside the top band.
        for (double i = secondsFirst; i < mmOnPageWidth; i += 10 * secondWidth) {
          DrawLine(i, mmOnPageHeight - 5, i, mmOnPageHeight - 1, 0, 0, 0, 1.5);
          DrawLine(i, 5, i, 0, 0, 0, 0, 2);

          canvas.SetFontAndSize(bfTimes, 8);
          canvas.BeginText();
          canvas.ShowTextAligned(PdfContentByte.ALIGN_CENTER, seconds + "s", (int)PosX(i), (int)PosY(-2), 0);
          canvas.ShowTextAligned(PdfContentByte.ALIGN_CENTER, seconds + "s", (int)PosX(i), (int)PosY(mmOnPageHeight - 1), 0);
          canvas.EndText();
          seconds++;
        } 

        canvas.BeginText();
        // For secondWidth 2.5 and mvHeight 10 this reads "[25mm/sec (40ms/mm)] [10mm / mV]". It is
        // placed at fixed page points (20, 30), not through PosX and PosY.
        string label = "[" + secondWidth * 10 + "mm/sec (" + 1000 / (secondWidth * 10) + "ms/mm)] [" + mvHeight + "mm / mV]";
        canvas.ShowTextAligned(PdfContentByte.ALIGN_LEFT, label, 20, 30, 0);

        if (report != null) {
          label = "Patient: " + report.User.name;
          canvas.ShowTextAligned(PdfContentByte.ALIGN_RIGHT, label, doc.PageSize.Width - 20, 30, 0); 
        }
        canvas.EndText();
      }

      /// <summary>
      /// Outlines, or with full fills, the rectangle between two data corners. The height PosY(rh)
      /// - PosY(lh) is positive when rh is above lh.
      /// </summary>
      internal void DrawSquare(double lw, double lh, double rw, double rh, int R = 0, int G = 0, int B = 0, int width = 1, Boolean full = false) {
        canvas.SetRGBColorStroke(R, G, B);
        canvas.SetRGBColorFill(R, G, B);
        canvas.SetLineWidth(width * scalingFactorLine);
        canvas.Rectangle(PosX(lw), PosY(lh), PosX(rw) - PosX(lw), PosY(rh) - PosY(lh));
        if (!full)
          canvas.Stroke();
        else {
          canvas.FillStroke(); 
        }
      }

      /// <summary>
      /// Divides the height range into numLabels steps. Labels stop below heightMax, but lines
      /// include it. For 0 to 200 with 5 steps, labels are 0, 40, 80, 120 and 160 at x = 17 pt, and
      /// lines are drawn at 0 to 200.
      /// </summary>
      internal void drawLeftAxis(int numLabels, Boolean labels, Boolean lines) {
        if (labels) {
          canvas.SetColorFill(BaseColor.DARK_GRAY);
          canvas.SetFontAndSize(bfTimes, 8);
          for (double i = heightMin; i < heightMax; i += (heightMax - heightMin) / numLabels) {
            canvas.BeginText();
            canvas.ShowTextAligned(PdfContentByte.ALIGN_RIGHT, "" + i, 17, (float)PosY(i), 0);
            canvas.EndText();
          }
        }
        if (lines) {
          for (double i = heightMin; i <= heightMax; i += (heightMax - heightMin) / numLabels) {
            DrawLine(widthMin, i, widthMax, i);
          }
        }
      }

      /// <summary>
      /// Grid lines every step and labels every 2 * step, both counted in seconds from widthMin. It
      /// returns 15 when labels are drawn and 0 otherwise, and Main adds that to its vertical
      /// offset.
      /// </summary>
      internal double drawBottomAxis(double step, Boolean labels, Boolean lines) {
        canvas.SetColorFill(BaseColor.DARK_GRAY);
        canvas.SetFontAndSize(bfTimes, 7);
        double height = 0;

        if (labels) {
          Boolean items = true;
          for (double i = widthMin; i < widthMax; i += step * 2) {
            String text="";
            // 5400 becomes (int)1.5 = 1, "1h ", plus 1800 / 60 = 30, "1h 30min". 90 becomes
            // "1.5min", because the division is not truncated.
            if (i >= 3600) {
              text = (int)(i / 3600) + "h " + (i % 3600) / 60 + "min";
            } else {
              text = i / 60 + "min";
            }
            if (items) {
              canvas.BeginText();
              // Labels sit at data y -15, a fixed value below zero rather than below heightMin.
              canvas.ShowTextAligned(PdfContentByte.ALIGN_CENTER, text, (float)PosX(i), (float)PosY(-15), 0);
              canvas.EndText();
            } else {
              canvas.BeginText();
              canvas.ShowTextAligned(PdfContentByte.ALIGN_CENTER, text, (float)PosX(i), (float)PosY(-30), 0);
              canvas.EndText();
            }
          }
          height = 15;
        }
        if (lines) {
          for (double i = widthMin; i < widthMax; i += step) {
            DrawLine(i, heightMin, i, heightMax, 0, 0, 0, 0.5);
          }
        }
        return height;
      }

      /// <summary>
      /// Labels times at every 2 * step from widthMin by adding the seconds to startTimestamp.
      /// Inner labels use the "G" pattern of the start culture (date and time), and the two ends
      /// use "T" (time only). The end label is right-aligned so it stays inside the box. It returns
      /// 15 every time.
      /// </summary>
      internal double drawTopAxis(double step, DateTime startTimestamp) {
        canvas.SetColorFill(BaseColor.DARK_GRAY);
        canvas.SetFontAndSize(bfTimes, 7);
        double height = 15;
        for (double i = widthMin; i <= widthMax; i += 2 * step) {
          // widthMax only gets a label and a tick when the stepping lands on it exactly.
          DateTime ts = startTimestamp.AddSeconds(i);
          string text;
          if (i != widthMin && i != widthMax) {
            text = ts.ToString("G", startCulture);
          } else { 
            text = ts.ToString("T",startCulture);
          }

          canvas.BeginText();
          if (i == widthMax) {
            canvas.ShowTextAligned(PdfContentByte.ALIGN_RIGHT, text, (float)PosX(i), (float)PosY(heightMax + 10), 0);
          } else {
            canvas.ShowTextAligned(PdfContentByte.ALIGN_CENTER, text, (float)PosX(i), (float)PosY(heightMax + 10), 0);
          }
          canvas.EndText();

          DrawLine(i, heightMax, i, heightMax + 8, 0, 0, 0, 1);
        }
        return height;
      }

      /// <summary>
      /// Text at a data position, in dark grey at the given size. The int coordinates pass through
      /// PosX and PosY like any other data point.
      /// </summary>
      internal void WriteText(int align, int size, int x, int y, string text) {
        canvas.SetColorFill(BaseColor.DARK_GRAY);
        canvas.SetFontAndSize(bfTimes, size);
        canvas.BeginText();
        canvas.ShowTextAligned(align, text, (float)PosX(x), (float)PosY(y), 0);
        canvas.EndText();
      }
    }



    /// <summary>
    /// Reads the file as consecutive 8-byte doubles in the machine's byte order, interleaved as x0,
    /// y0, x1, y1 and so on. Leftover bytes and an unpaired last double are ignored: 40 bytes give
    /// 5 doubles, so 2 points. The points join the graph's dataset as a line when line is true and
    /// as dots otherwise.
    /// </summary>
    private static void ParseBinToXY(string path, NevroReport.XyGraph inputGraph, bool line) {
      byte[] fileBytes = File.ReadAllBytes(path);
      double[] datapoints = Enumerable.Range(0, fileBytes.Length / 8)
      .Select(offset => BitConverter.ToDouble(fileBytes, offset * 8))
      .ToArray();

      double[] x = new double[datapoints.Length / 2];
      double[] y = new double[datapoints.Length / 2];

      for (int i = 0; i < x.Length; i++) {
        x[i] = datapoints[i * 2 + 0];
        y[i] = datapoints[i * 2 + 1];
      }

      NevroReport.GraphPoint graph = new NevroReport.GraphPoint(x, y, line);
      inputGraph.dataset.Add(graph);
    }

    /// <summary>
    /// Walks the XML tree depth first. It logs each element name indented by depth and copies the
    /// elements it knows into report. Most text values are Base64 of UTF-8; numbers are plain text,
    /// parsed with Convert under the "en" culture that Main sets, so the decimal point is '.'.
    /// Apart from the try blocks shown here, any parse error travels out of the call in Main, which
    /// has no handler around it.
    /// </summary>
    private static void ComputeNode(XmlNode node, int depth, NevroReport.NevroReportClass report)
    {
      for (int i = 0; i < depth; i++) {
        Console.Write(" ");
      }
      Console.WriteLine(node.Name);

      switch (node.Name) {
        case "nevroreport":
          try {
            // Fields assigned before a missing attribute keep their values; the ones after it keep
            // their defaults.
            report.Version = Convert.ToDouble(node.Attributes.GetNamedItem("version").Value);

            report.Date = node.Attributes.GetNamedItem("date").Value;

            report.Author = Encoding.UTF8.GetString(Convert.FromBase64String(node.Attributes.GetNamedItem("author").Value));
            Console.WriteLine(report.Author);

            report.VisEcgVersion = node.Attributes.GetNamedItem("VisEcgVersion").Value;

          }
          catch (Exception ex) {
            Console.WriteLine(ex.Message);
          }
          break;
        case "patient":
          // -1 is the default when age or weight is missing or cannot be parsed. Main prints these
          // only when they are positive, so such values show as blank cells.
          double weight=-1;
          double age=-1;
          string name = "";
          string gender = "";
          string born = "";
          foreach (XmlNode n in node.ChildNodes) {

            switch (n.Name) {
              case "name":
                name = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                Console.WriteLine(name);
                break;
              case "gender":
                gender = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                Console.WriteLine(gender);
                break;
              case "born":
                born = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                Console.WriteLine(born);
                break;
              case "age":
                try {
                  string temp = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                  Console.WriteLine(temp);
                  age = Convert.ToDouble(temp.Replace("\0", ""));
                }
                catch (Exception ex) {
                  Console.WriteLine(ex.Message);
                } break;
              case "weight":
                try {
                  string temp = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                  Console.WriteLine(temp);
                  weight = Convert.ToDouble(temp.Replace("\0", ""));
                }
                catch (Exception ex) {
                  Console.WriteLine(ex.Message);
                }
                break;
              case "ECGposition":
                report.EcgPosition = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                Console.WriteLine(report.EcgPosition);
                break;
            }
          }
          // Called once after all children have been read, so missing string children are passed
          // as "".
          report.User.set(name, age, weight, gender, born);
          break;
        case "folder":
          foreach (XmlNode n in node.ChildNodes) {
            switch (n.Name) {
              case "name":
                report.Folder.name = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                Console.WriteLine(report.Folder.name);
                break;
              case "start":
                report.Folder.start = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                Console.WriteLine(report.Folder.start);
                break;
              case "stop":
                report.Folder.stop = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                Console.WriteLine(report.Folder.stop);
                break;
            }
          }
          break;
        case "beats":
          foreach (XmlNode n in node.ChildNodes) {
            switch (n.Name) {
              case "time":
                // Beat statistics are plain text, kept as strings and printed as they stand.
                report.Beats.time = n.InnerText;
                break;
              case "number":
                report.Beats.number = n.InnerText;
                break;
              case "average":
                report.Beats.average = n.InnerText;
                break;
              case "maxAverage":
                report.Beats.maxAverage = n.InnerText;
                break;
              case "minAverage":
                report.Beats.minAverage = n.InnerText;
                break;
              case "deviation":
                report.Beats.deviation = n.InnerText;
                break;
            }
          }
          break;
        case "userComment":
          report.userComment = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText));
          Console.WriteLine(report.userComment);
          break;
        case "settings":
          foreach (XmlNode n in node.ChildNodes) {
            switch (n.Name) {
              case "ecgLineLength":
                // Main uses these as follows: ecgLineLength is seconds per strip (multiplied by
                // frequency to get a sample count), ecgLineMvHeight is mm per mV, ecgLineNumMv is
                // the mV range of one strip, and ecgLineSecondLength is mm per 0.1 s.
                report.ecgLineLength = Convert.ToDouble(n.InnerText);
                break;
              case "ecgLineMvHeight":
                report.ecgLineMvHeight = Convert.ToDouble(n.InnerText);
                break;
              case "ecgLineNumMv":
                report.ecgLineNumMv = Convert.ToDouble(n.InnerText);
                break;
              case "ecgLineSecondLength":
                report.ecgLineSecondLength = Convert.ToDouble(n.InnerText);
                break;
            }
          }
          break;
        case "annotations":
          foreach (XmlNode n in node.ChildNodes) {
            switch (n.Name) {
              case "activities":
                // Counts come from the "num" and "shown" attributes and the text from the Base64
                // body. Main prints them as "num (shown n)".
                report.Annotations.activities.text = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                report.Annotations.activities.number = Convert.ToInt32(n.Attributes.GetNamedItem("num").Value);
                report.Annotations.activities.shown = Convert.ToInt32(n.Attributes.GetNamedItem("shown").Value);
                break;
              case "health":
                report.Annotations.health.text = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                report.Annotations.health.number = Convert.ToInt32(n.Attributes.GetNamedItem("num").Value);
                report.Annotations.health.shown = Convert.ToInt32(n.Attributes.GetNamedItem("shown").Value);
                break;
              case "user":
                report.Annotations.user.text = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                report.Annotations.user.number = Convert.ToInt32(n.Attributes.GetNamedItem("num").Value);
                report.Annotations.user.shown = Convert.ToInt32(n.Attributes.GetNamedItem("shown").Value);
                break;
            }
          }
          break;
        case "table":
          foreach (XmlNode n in node.ChildNodes) {
            switch (n.Name) {
              case "file":
                // Each file child becomes one table row string. Main later splits it on '|' into
                // cells.
                report.Table.addString(n.InnerText);
                break;
            }
          }
          break;
        case "event":
          // Each event element replaces OneEvent, so only the last one in the file is kept.
          report.OneEvent = new NevroReport.Event();
          foreach (XmlNode n in node.ChildNodes) {
            switch (n.Name) {
              case "name":
                report.OneEvent.name = n.InnerText;
                break;
              case "time":
                report.OneEvent.time = n.InnerText;
                break;
              case "measurementTime":
                report.OneEvent.measurementTime = n.InnerText;
                break;
              case "filename":
                report.OneEvent.filename = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                Console.WriteLine(report.OneEvent.filename);

                break;
              case "fileStart":
                report.OneEvent.fileStart = n.InnerText;
                break;
            }
          }
          break;
        case "graph":
          // A graph is read according to its parent: under measurementGraphs it becomes an XyGraph
          // wrapped in its own MeasurementGraph, and under annotationGraphs it becomes an
          // AnnotationGraph. Graphs under any other parent are ignored.
          if (node.ParentNode.Name == "measurementGraphs") {
            NevroReport.XyGraph inputGraph = new NevroReport.XyGraph();
            foreach (XmlNode n in node.ChildNodes) {
              switch (n.Name) {
                case "xmin":
                  inputGraph.xmin = Convert.ToDouble(n.InnerText);
                  break;
                case "xmax":
                  inputGraph.xmax = Convert.ToDouble(n.InnerText);
                  break;
                case "ymin":
                  inputGraph.ymin = Convert.ToDouble(n.InnerText);
                  break;
                case "ymax":
                  inputGraph.ymax = Convert.ToDouble(n.InnerText);
                  break;
                case "width":
                  inputGraph.width = Convert.ToDouble(n.InnerText);
                  break;
                // The Base64 body decodes to a file path. The file's point pairs are loaded at
                // once and added to the same graph's dataset.
                case "dot":
                  Console.WriteLine(Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText)));

                  ParseBinToXY(Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText)), inputGraph, false);
                  break;
                case "line":
                  Console.WriteLine(Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText)));

                  ParseBinToXY(Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText)), inputGraph, true);
                  break;
                case "annotation":
                  ParseAnnotationNode(n, inputGraph);
                  break;
                // The element's presence alone turns the divider on; its content is not read.
                case "divider":
                  inputGraph.divider = true;
                  break;
                case "title":
                  inputGraph.title = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                  Console.WriteLine("title: " + inputGraph.title);
                  break;
                // The six timestamp parts default to zero. Main treats all six being zero as "no
                // timestamp" and skips the top axis.
                case "ISOtimestampYear":
                  inputGraph.timestampYear = Convert.ToUInt16(n.InnerText);
                  break;
                case "ISOtimestampMonth":
                  inputGraph.timestampMonth = Convert.ToUInt16(n.InnerText);
                  break;
                case "ISOtimestampDay":
                  inputGraph.timestampDay = Convert.ToUInt16(n.InnerText);
                  break;
                case "ISOtimestampHour":
                  inputGraph.timestampHour = Convert.ToUInt16(n.InnerText);
                  break;
                case "ISOtimestampMinute":
                  inputGraph.timestampMinute = Convert.ToUInt16(n.InnerText);
                  break;
                case "ISOtimestampSecond":
                  inputGraph.timestampSecond = Convert.ToUInt16(n.InnerText);
                  break;
              }
            }
            NevroReport.MeasurementGraph graph = new NevroReport.MeasurementGraph();
            graph.Graphs.Add(inputGraph);
            report.MGraphs.Add(graph);
          } else {
            if (node.ParentNode.Name == "annotationGraphs") {
              NevroReport.AnnotationGraph inputGraph = new NevroReport.AnnotationGraph();
              foreach (XmlNode n in node.ChildNodes) {
                switch (n.Name) {
                  case "frequency":
                    inputGraph.frequency = Convert.ToDouble(n.InnerText);
                    // Every annotation graph overwrites generalFreq, so it ends up holding the
                    // last one's frequency.
                    report.generalFreq = inputGraph.frequency;
                    break;
                  case "data":
                    Console.WriteLine(Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText)));
                    // The decoded path names a raw file of doubles holding this recording's
                    // samples.
                    ParseBinToY(Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText)), inputGraph);
                    break;
                  case "errorValue":
                    inputGraph.errorValue = Convert.ToDouble(n.InnerText);
                    break;
                  case "title":
                    Console.WriteLine(Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText)));
                    inputGraph.title = Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText));
                    break;
                  case "gadgetVersion":
                    inputGraph.gversion = n.InnerText;
                    break;
                  case "MobEcgVersion":
                    inputGraph.mversion = n.InnerText;
                    break;
                  case "startOffset":
                    inputGraph.startOffset = Convert.ToDouble(n.InnerText);
                    break;
                }
              }
              report.AGraphs.Add(inputGraph);
            }
          }
          break;
      }
      
      // Recursion runs after the switch for every element, so graph elements nested inside
      // measurementGraphs or annotationGraphs are reached here with their parent available for the
      // check above.
      foreach (XmlNode n in node.ChildNodes) {
        ComputeNode(n, depth + 1, report);
      }
      if (node.ChildNodes.Count < 0) {
        try {
          Console.Write("base64 decoded try: ");
          Console.WriteLine(Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText)));
        }
        catch (Exception) {
          Console.Write("raw: ");
          Console.WriteLine(node.InnerText);
        }
      } 

    }

    /// <summary>
    /// Uses the same 8-byte decoding as ParseBinToXY, but all doubles are samples and the whole
    /// array goes to agraph.Add. Main then draws the graph's lines as ECG strips.
    /// </summary>
    private static void ParseBinToY(string path, NevroReport.AnnotationGraph agraph) {
      byte[] fileBytes = File.ReadAllBytes(path);
      double[] datapoints = Enumerable.Range(0, fileBytes.Length / 8)
      .Select(offset => BitConverter.ToDouble(fileBytes, offset * 8))
      .ToArray();

      agraph.Add(datapoints);
    }

    /// <summary>
    /// Only children named "ann" count. Each needs numeric x and y attributes and a Base64 text
    /// body, and becomes one AnnotationPoint on the graph.
    /// </summary>
    private static void ParseAnnotationNode(XmlNode node, NevroReport.XyGraph graph) {
      foreach (XmlNode n in node.ChildNodes) {
        if (n.Name == "ann") {
          NevroReport.AnnotationPoint point = new NevroReport.AnnotationPoint(Convert.ToDouble(n.Attributes.GetNamedItem("x").Value),
            Convert.ToDouble(n.Attributes.GetNamedItem("y").Value), Encoding.UTF8.GetString(Convert.FromBase64String(n.InnerText)));
          graph.annotations.Add(point);
        }
      }
    }

    /// <summary>
    /// Escapes text so that markup-like content can load. It counts '&lt;' and '&gt;'. Outside
    /// tags, where the counts are equal, quotes become entities and a '&amp;' that does not start
    /// &amp;gt;, &amp;lt;, &amp;amp;, &amp;quot; or &amp;apos; becomes &amp;amp;. Characters
    /// XmlConvert rejects become spaces. For example, &lt;a x="1"&gt;p &amp; q&lt;/a&gt; keeps the
    /// quotes inside the tag and gives &lt;a x="1"&gt;p &amp;amp; q&lt;/a&gt;. A raw '&lt;' in text
    /// is left for ReplaceSpecialChars.
    /// </summary>
    private static string RemoveInvalidXmlChars(string text) {
      Console.WriteLine("removing invalid xml chars");

      int numLeftAngleBrackets = 0; int numRightAngleBrackets = 0;
      String results = "";
      var lastPosition = -1;
      foreach (char c in text)
      {
        // Index of c in text, used for the look-ahead Substring calls on '&'.
        lastPosition++;

        if (c == '<') {
          numLeftAngleBrackets++;
        }

        if (c == '>') {
          numRightAngleBrackets++;
        }

        if (c == '>' && numRightAngleBrackets > numLeftAngleBrackets) {

          // this is take care of: <script> if a<b & c>d </script>
          // we have such case that "c>d </script>"
          // we need replace this ">" to &gt;
          // the end result is: <script> if a<b & c&gt;d </script>

          numRightAngleBrackets--;
          results += "&gt;";
        } else {
          if (numLeftAngleBrackets == numRightAngleBrackets) {
            if (c == '"') {
              results += "&quot;";
              continue;
            }
            if (c == '\'') {
              results += "&apos;";
              continue;
            }
            // Recognised entities are left alone, so running this again on already escaped text
            // does not escape it twice.
            if ((c == '&') && (((text.Substring(lastPosition, 4) != "&gt;") && (text.Substring(lastPosition, 6) != "&quot;") && (text.Substring(lastPosition, 6) != "&apos;") && (text.Substring(lastPosition, 5) != "&amp;") && (text.Substring(lastPosition, 4) != "&lt;")))) {
              results += "&amp;";
              continue;
            }
          }

          if (System.Xml.XmlConvert.IsXmlChar(c)) {
            results += c.ToString();
          }
          else {
            results += " ";
          }
        }
      }
      Console.Write(": Done!");
      return results;
    }

    /// <summary>
    /// XmlException positions are 1-based, hence the decrements. The text is rejoined with "\n"
    /// after every line. An empty string means there is nothing on the line to replace.
    /// </summary>
    private static string ReplaceSpecialChars(string content, long linenumber, long lineposition) {
      linenumber--;
      lineposition--;
      // A position at the start of a line, or none at all, leaves no character before it.
      if (linenumber < 0 || lineposition < 1) {
        return "";
      }
      // special chars in <>
      string[] lines = content.Split(new Char[] { '\n' });
      // The line index comes from the 1-based XmlException line number, decremented above.
      string line = lines[linenumber];
      if (line.Length < 1) {
        return "";
      }

      // The position is just past a raw '&' or '<' ("a < b"), or at the '&' or '<' that ends a
      // tag a raw '<' left open ("a <b c</t>"), whose raw '<' is then the last one before it.
      int position = (int)lineposition - 1;
      if (line[position] != '&' && line[position] != '<' && lineposition < line.Length && (line[(int)lineposition] == '&' || line[(int)lineposition] == '<')) {
        position = line.LastIndexOfAny(new char[] { '&', '<' }, position);
        if (position < 0) {
          return "";
        }
      }

      // replace
      string temp = " ";
      // A character that is neither '&' nor '<' is replaced by a single space.
      if (line[position] == '&') {
        temp = "&amp;";
      } else {
        if (line[position] == '<') {
          temp = "&lt;";
        } 
      }

      // For the line <t>a < b</t> with the error at position 7, position becomes 5, and the line
      // is rewritten as <t>a &lt; b</t>.
      lines[linenumber] = line.Substring(0, position) + temp + line.Substring(position + 1);
      string final = "";
      for (int i = 0; i < lines.Length; i++) {
        final += lines[i] + "\n";
      }
      return final;
    }

    /// <summary>
    /// Returns 0 after writing the PDF. It returns 1 for fewer than two arguments, 2 when the first
    /// is not a folder, 3 when no index file exists, 4 when the XML cannot be repaired or read, and
    /// 5 when the output PDF cannot be created. Other failures, such as a missing logo file, are
    /// not caught here.
    /// </summary>
    static int Main(string[] args)
    {
      System.Console.WriteLine("Setting locale");
      // The original culture is saved before switching to "en". Number parsing and printing then
      // use '.', while drawTopAxis still formats dates for the machine's locale.
      startCulture = Thread.CurrentThread.CurrentCulture;
      CultureInfo ci = new CultureInfo("en");
      Thread.CurrentThread.CurrentCulture = ci;
      Thread.CurrentThread.CurrentUICulture = ci;
      
      Console.WriteLine("PDF exporter starting!");

      // Fonts, padding and colours are set before any table is built, because the helper methods
      // read them.
      bfTimes = BaseFont.CreateFont(BaseFont.TIMES_ROMAN, BaseFont.CP1250, false);
      times = new iTextSharp.text.Font(bfTimes, 11);
      timessmall = new iTextSharp.text.Font(bfTimes, 9);
      negativeTopCellPadding = -7;
      WhiteColor = new BaseColor(255, 255, 255);
      LightBlueColor1 = new BaseColor(198, 236, 247);
      LightBlueColor2 = new BaseColor(198, 236, 247);
      LightBlueColor3 = new BaseColor(155, 230, 250);
      accentColor = new int[]{204,0,0};

      if (args.Length<2) {
        Console.WriteLine("Not enough input arguments (2 min)[input folder, output file]!");
        return 1;
      } 
      if (!Directory.Exists(args[0])) {
        Console.WriteLine("Argument 1 is not a folder! "+ args[0]);
        return 2;
      }
      Console.WriteLine("folder OK");
      PdfWriter writer;
      NevroReport.FileType reportType=NevroReport.FileType.NormalReport;
      // index.txt makes a normal report and indexEvent.txt an event report. The report type then
      // chooses which tables, pages and grid layout follow.
      String indexFile = args[0] + Path.DirectorySeparatorChar + "index.txt";
      if (!File.Exists(indexFile)) {
        reportType = NevroReport.FileType.EventReport;

        indexFile = args[0] + Path.DirectorySeparatorChar + "indexEvent.txt";
        if (!File.Exists(indexFile)) {
          Console.WriteLine("Folder does not contain base txt file! ");
          return 3;
        }
      }
      Console.WriteLine("index file found");

      try {
        // From here on, all console output goes to log.txt in the input folder. AutoFlush writes
        // each line at once, so the log is complete up to any later exception. If the log cannot
        // be created, output stays on the console.
        StreamWriter logWriter = new StreamWriter(new FileStream(args[0] + Path.DirectorySeparatorChar + "log.txt", FileMode.Create)) { AutoFlush = true };
        Console.SetOut(logWriter);
        Console.SetError(logWriter);
      }
      catch (Exception e) {
        Console.WriteLine(e.Message);
      }

      Console.WriteLine("Arguments seem OK! Continuing with index parsing and pdf ouput");

      XmlDocument doc = new XmlDocument();
      // The whole index file is read and decoded as UTF-8 before any repair.
      String result = Encoding.UTF8.GetString(File.ReadAllBytes(indexFile));
      String lastInput = "";
      Boolean xmlOK = false;

      // Sanitising and loading repeat, with each XmlException patching the reported position,
      // until the document loads. A position with nothing to patch, or any other exception, ends
      // the program with code 4.
      while (!xmlOK) {
        try {
          Console.WriteLine("Removing invalid chars from xml");
          // Each pass sanitises the text as patched so far. Earlier patches are entities that
          // RemoveInvalidXmlChars leaves untouched, so they survive.
          lastInput = RemoveInvalidXmlChars(result);
          doc.LoadXml(lastInput);
          xmlOK = true;
        }
        catch (XmlException e) {
          Console.WriteLine("Fixing: " + e.Message);
          // The patch applies to lastInput, the sanitised text that failed to load, not to the raw
          // file.
          result = ReplaceSpecialChars(lastInput, e.LineNumber, e.LinePosition);
          xmlOK = false;
          if (result.Length < 1) {
            Console.WriteLine("Problem odpiranja datoteke (index.txt)! (XML)\n" + e.Message);
            return 4;
          }
        }
        catch (Exception e) {
          Console.WriteLine("Problem odpiranja datoteke (index.txt)! (UTF)\n" + e.Message);
          xmlOK = false;
          return 4;
        }
      }
      Console.WriteLine("--------------- START PARSED XML --------");
      // Logs the exact text that finally loaded.
      Console.WriteLine(lastInput);
      Console.WriteLine("--------------- STOP PARSED XML --------");

      // A4 with no side margins and 20 pt top and bottom. The header tables use WidthPercentage 95
      // to keep away from the edges.
      Document outputFile = new Document(PageSize.A4, 0, 0, 20, 20);

      try {
        // FileMode.Create overwrites an existing output file.
        writer = PdfWriter.GetInstance(outputFile, new FileStream(args[1], FileMode.Create));
      }
      catch (Exception e) {
        Console.WriteLine("Problem odpiranja datoteke (nov PDF)!\n" + e.Message);
        return 5;
      }

      // Assigned before Open, so OnOpenDocument runs and creates the page-count template.
      writer.PageEvent = new FootGenerator();
      outputFile.Open();

      outputFile.AddAuthor("Example Lab");
      outputFile.AddCreationDate();

      Console.WriteLine("Files opened! reading and writing starts now!");


      XmlElement root = doc.DocumentElement;

      NevroReport.NevroReportClass report = new NevroReport.NevroReportClass();
      report.reportType = reportType;
      // report is filled completely here, before any table reads from it.
      ComputeNode(root, 0, report);

      // Three columns of 47 %, 6 % and 47 %: the patient table, a spacer, and the measurement or
      // event table.
      PdfPTable tableHeader = new PdfPTable(new float[] { 0.47f, 0.06f, 0.47f});
      tableHeader.WidthPercentage = 95;

      // The first row spans all three columns and holds the five-column logo and date table.
      PdfPCell cellRow1Header = new PdfPCell();
      cellRow1Header.Colspan = 3;
      cellRow1Header.Border = Rectangle.NO_BORDER;

      // Five cells: company logo, date, VisEcg version, an empty cell and the product logo.
      PdfPTable table11 = new PdfPTable(5);
      table11.WidthPercentage = 100;

      PdfPCell cellRow11Right = new PdfPCell();
      PdfPCell cellRow11Col5 = new PdfPCell();
      Console.WriteLine("first page header logos");
      // Both logos are loaded from the folder of the running executable. A missing file throws,
      // and nothing catches it.
      String path = System.Reflection.Assembly.GetEntryAssembly().Location;
      path = path.Substring(0,path.LastIndexOf(Path.DirectorySeparatorChar));
      iTextSharp.text.Image logo = iTextSharp.text.Image.GetInstance(path + Path.DirectorySeparatorChar + "compLogo.png");
      cellRow11Right.Border = Rectangle.NO_BORDER;
      Chunk cb_logo = new Chunk(logo, 0, 0);
      cellRow11Right.AddElement(cb_logo);
      cellRow11Right.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
      table11.AddCell(cellRow11Right);

      insertLeftAligned("Date: "+report.Date, table11, WhiteColor, false);
      try {
        // Shows the version only up to its first '-': "2.1-beta" gives "2.1". Without a '-',
        // IndexOf returns -1, Substring throws, and the catch prints the full version.
        insertLeftAligned("VisEcg: " + report.VisEcgVersion.Substring(0, report.VisEcgVersion.IndexOf('-', 0)), table11, WhiteColor, false);
      }catch(Exception){
        insertLeftAligned("VisEcg: " + report.VisEcgVersion, table11, WhiteColor, false);
      }
      insertEmptyCell(table11, false);
      path = System.Reflection.Assembly.GetEntryAssembly().Location;
      path = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
      iTextSharp.text.Image prodlogo = iTextSharp.text.Image.GetInstance(path + Path.DirectorySeparatorChar + "prodLogo.png");

      cellRow11Col5.Border = Rectangle.NO_BORDER;
      cellRow11Col5.HorizontalAlignment = PdfPCell.ALIGN_RIGHT;


      // The chunk's x offset of a tenth of the page width (59.5 pt on A4) moves the product logo
      // to the right inside its cell.
      cellRow11Col5.AddElement(new Chunk(prodlogo, outputFile.PageSize.Width / 10, 0));     
      table11.AddCell(cellRow11Col5);

      cellRow1Header.AddElement(table11);

      tableHeader.AddCell(cellRow1Header);
      Console.WriteLine("done");

      PdfPCell cellRow2Left = new PdfPCell();
      cellRow2Left.Border = Rectangle.NO_BORDER;
      PdfPTable table21 = new PdfPTable(new float[] { 0.25f, 0.75f });
      table21.WidthPercentage = 100;
      Console.WriteLine("measurement info");
      // A normal report lists beat statistics; an event report lists the event's details. Each
      // label cell is followed by its value cell, so the two-column rows stay complete.
      if (report.reportType == NevroReport.FileType.NormalReport) {
        insertRightAligned("Beat time:", table21, LightBlueColor1);
        insertLeftAligned(report.Beats.time, table21, LightBlueColor1);
        insertRightAligned("Beats:", table21, LightBlueColor1);
        insertLeftAligned(report.Beats.number + " detected", table21, LightBlueColor1);
        insertRightAligned("Average:", table21, LightBlueColor1);
        insertLeftAligned(report.Beats.average + " BPM", table21, LightBlueColor1);
        insertRightAligned("STD:", table21, LightBlueColor1);
        insertLeftAligned(report.Beats.deviation, table21, LightBlueColor1);
        insertRightAligned("Max avg:", table21, LightBlueColor1);
        insertLeftAligned(report.Beats.maxAverage + " BPM", table21, LightBlueColor1);
        insertRightAligned("Min avg:", table21, LightBlueColor1);
        insertLeftAligned(report.Beats.minAverage + " BPM", table21, LightBlueColor1);
      } else {
        if (report.reportType == NevroReport.FileType.EventReport) {
          insertRightAligned("Annotation:", table21, LightBlueColor2);
          insertLeftAlignedWrap(report.OneEvent.name, table21, LightBlueColor2);
          insertRightAligned("Time:", table21, LightBlueColor2);
          insertLeftAligned(report.OneEvent.time, table21, LightBlueColor2);
          insertRightAligned("Timestamp:", table21, LightBlueColor2);
          insertLeftAligned(report.OneEvent.measurementTime + "s", table21, LightBlueColor2);
          insertRightAligned("File name:", table21, LightBlueColor2);
          insertLeftAlignedWrap(report.OneEvent.filename, table21, LightBlueColor2);
          insertRightAligned("File start:", table21, LightBlueColor2);
          insertLeftAligned(report.OneEvent.fileStart, table21, LightBlueColor2);
        }
      }
      // Two 1 pt empty cells close the table with a thin full-width row.
      insertEmptyCell(table21, false, 1);
      insertEmptyCell(table21, false, 1);
      cellRow2Left.AddElement(table21);

      Console.WriteLine("patient info");
      PdfPCell cellRow2Right = new PdfPCell();
      cellRow2Right.Border = Rectangle.NO_BORDER;
      PdfPTable table22 = new PdfPTable(new float[] { 0.25f, 0.75f });
      table22.WidthPercentage = 100;
      insertRightAligned("Patient", table22, LightBlueColor2);
      insertLeftAligned(report.User.name, table22, LightBlueColor2);
      insertRightAligned("Age [years]", table22, LightBlueColor2);
      // Age and weight are shown only when positive, so the -1 default from ComputeNode gives an
      // empty cell.
      if (report.User.age>0)
        insertLeftAligned((report.User.age).ToString(), table22, LightBlueColor2);
      else
        insertLeftAligned("", table22, LightBlueColor2);

      insertRightAligned("Born", table22, LightBlueColor2);
      insertLeftAligned(report.User.birthDate??"", table22, LightBlueColor2);
      insertRightAligned("Weight [kg]", table22, LightBlueColor2);
      if (report.User.weight>0)
        insertLeftAligned((report.User.weight).ToString(), table22, LightBlueColor2);
      else
        insertLeftAligned("", table22, LightBlueColor2);
      insertRightAligned("Gender", table22, LightBlueColor2);
      insertLeftAligned(report.User.gender??"", table22, LightBlueColor2);
      // A normal report adds folder times to the patient table and annotation counts to the
      // measurement table. An event report adds only the ECG position.
      if (report.reportType == NevroReport.FileType.NormalReport) { 
        insertEmptyCell(table22, false);
        insertEmptyCell(table22, false);
        insertRightAligned("Folder:", table22, LightBlueColor2);
        insertLeftAligned(report.Folder.name, table22, LightBlueColor2);
        insertRightAligned("Start:", table22, LightBlueColor2);
        insertLeftAligned(report.Folder.start, table22, LightBlueColor2);
        insertRightAligned("End:", table22, LightBlueColor2);
        insertLeftAligned(report.Folder.stop, table22, LightBlueColor2);
        insertEmptyCell(table22, false, 1);
        insertEmptyCell(table22, false, 1);
        insertEmptyCell(table21, false);
        insertEmptyCell(table21, false);
        insertRightAligned("Activities:", table21, LightBlueColor1);
        insertLeftAligned(report.Annotations.activities.number + " (shown " + report.Annotations.activities.shown + ")", table21, LightBlueColor1);
        insertRightAligned("Discomfort:", table21, LightBlueColor1);
        insertLeftAligned(report.Annotations.health.number + " (shown " + report.Annotations.health.shown + ")", table21, LightBlueColor1);
        insertRightAligned("User comments:", table21, LightBlueColor1);
        // Literal backslash-n pairs in the user annotation text are turned into real line breaks
        // before the text is printed.
        string utext = report.Annotations.user.text.Replace("\\n", "\n");
        insertParagraph(report.Annotations.user.number + " (shown " + report.Annotations.user.shown + ")\n" + utext, table21, LightBlueColor1);
      } else {
        insertRightAligned("Position", table22, LightBlueColor2);
        insertLeftAligned(report.EcgPosition, table22, LightBlueColor2);
      }
      insertEmptyCell(table22, false);
      insertEmptyCell(table22, false);
      insertRightAligned("Report by:", table22, LightBlueColor1);
      insertLeftAligned(report.Author, table22, LightBlueColor1);
      insertEmptyCell(table22, false, 1);
      insertEmptyCell(table22, false, 1);
      cellRow2Right.AddElement(table22);

      // Cells created by AddCell(PdfPTable) take their settings from DefaultCell, so this removes
      // the borders around the two nested tables added next.
      tableHeader.DefaultCell.Border = PdfPCell.NO_BORDER;
      
      // Patient info goes in the left column, a spacer in the middle and table21 on the right.
      tableHeader.AddCell(table22);

      insertEmptyCell(tableHeader, false);

      tableHeader.AddCell(table21);
      
      // Each spacer row has three cells, one per column of tableHeader.
      Int32 spacerRows = 2;

      for (int i = 0; i < spacerRows; i++) {
        insertEmptyCell(tableHeader, false);
        insertEmptyCell(tableHeader, false);
        insertEmptyCell(tableHeader, false);
      }

      Console.WriteLine("Finished first table values");

      // Only the event report adds to this. It holds the height the tables use, which later
      // shortens the ECG grid drawn below them.
      float tablesHeight = 0;
      if (report.reportType == NevroReport.FileType.NormalReport) {
        Console.WriteLine("overview images");
        // The overview charts are added only when the table lists more than one file, and each
        // only when its file exists. They are scaled to the header's 95 % of the page width.
        if (report.Table.numFiles() > 1) {
          String readFile = args[0] + Path.DirectorySeparatorChar + "overview.wmf";
          if (!File.Exists(readFile)) {
            Console.WriteLine("file does not exist: " + readFile);
          } else {
            ImgWMF wmf1 = new ImgWMF(File.ReadAllBytes(readFile));
            wmf1.ScaleAbsoluteHeight(120);
            // With a 95 % table on A4, this is about 0.95 * 595 = 565 pt wide, the same width as
            // the header table.
            wmf1.ScaleAbsoluteWidth(tableHeader.WidthPercentage / 100 * outputFile.PageSize.Width);

            PdfPCell tempCell = new PdfPCell(wmf1);
            tempCell.Colspan = 3;
            tempCell.Border = Rectangle.NO_BORDER;
            tempCell.BorderWidthRight = 0.5f;
            tableHeader.AddCell(tempCell);
          }

          Console.WriteLine("overview done");

          readFile = args[0] + Path.DirectorySeparatorChar + "meanAndDev.wmf";
          if (!File.Exists(readFile)) {
            Console.WriteLine("file does not exist: " + readFile);
          } else {
            ImgWMF wmf2 = new ImgWMF(File.ReadAllBytes(readFile));
            wmf2.ScaleAbsoluteHeight(160);
            wmf2.ScaleAbsoluteWidth(tableHeader.WidthPercentage / 100 * outputFile.PageSize.Width);
            PdfPCell tempCell = new PdfPCell(wmf2);
            tempCell.Colspan = 3;
            tempCell.Border = Rectangle.NO_BORDER;
            tempCell.BorderWidthRight = 0.5f;
            tableHeader.AddCell(tempCell);
          }

          Console.WriteLine("mean and dev done");

          // The header is added after the chart rows have been appended to it, so the charts print
          // under the info tables.
          outputFile.Add(tableHeader);

          if (report.userComment.Length>0) {
            Console.WriteLine("Writing user comments");
            PdfPTable comments = new PdfPTable(new float[] { 1f });
            comments.WidthPercentage = 95;
            insertEmptyCell(comments, false);
            insertRightAligned("Additional comments:", comments, LightBlueColor1);
            insertParagraph(report.userComment, comments, LightBlueColor2);
            insertEmptyCell(comments, false);
            outputFile.Add(comments);
            Console.WriteLine("Written user comments");
          }


          // In this branch the file table starts on a page of its own.
          outputFile.NewPage();
        } else {
          outputFile.Add(tableHeader);

          if (report.userComment.Length > 0) {
            Console.WriteLine("Writing user comments");
            PdfPTable comments = new PdfPTable(new float[] { 1f });
            comments.WidthPercentage = 95;
            insertEmptyCell(comments, false);
            insertRightAligned("Additional comments:", comments, LightBlueColor1);
            insertParagraph(report.userComment, comments, LightBlueColor2);
            insertEmptyCell(comments, false);
            outputFile.Add(comments);
            Console.WriteLine("Written user comments");
          }
        }

        for (int i = 0; i < spacerRows; i++) {
          insertEmptyCell(tableHeader, false);
          insertEmptyCell(tableHeader, false);
          insertEmptyCell(tableHeader, false);
        }

        Console.WriteLine("Finished overview images (if neccessary)");

        // Ten headings. Cells fill the table left to right, so a row string with other than ten
        // '|' fields moves later cells onto other rows.
        String[] firstLine = new string[]{   "Number & time of measurement", 
                                             "Gadget position", 
                                             "Length of measurement",
                                             "Missing measurement length",
                                             "Coverage of detected beats",
                                             "Events",
                                             "Min average BPM", 
                                             "Max average BPM", 
                                             "Average BPM",
                                             "Standard deviation from average BPM"};
        tableHeader = new PdfPTable(firstLine.Length);
        // Relative widths, one for each of the ten headings.
        tableHeader.SetWidths(new float[] { 1, 0.55f, 1, 1, 0.9f, 0.5f, 0.6f, 0.6f, 0.6f, 1.0f });
        tableHeader.WidthPercentage = 95;

        for (int i = 0; i < firstLine.Length; i++) {
          PdfPCell headingCell = new PdfPCell(new Phrase(firstLine[i], times));
          headingCell.BackgroundColor = LightBlueColor1;
          tableHeader.AddCell(headingCell);
        }

        foreach (string line in report.Table.getFiles()) {

          String[] vals = line.Split('|');

          for (int i = 0; i < vals.Length; i++) {
            tableHeader.AddCell(new PdfPCell(new Phrase(vals[i], times)));
          }
        }

        outputFile.Add(tableHeader);

      } else { 
        // The event report has no file table. The header and comments stay on the first page, and
        // their heights are added to tablesHeight.
        outputFile.Add(tableHeader);

        tablesHeight += tableHeader.TotalHeight;

        Console.WriteLine("Writing user comments");
        PdfPTable comments = new PdfPTable(new float[] { 1f });
        comments.WidthPercentage = 95;
        insertRightAligned("Additional comments:", comments, LightBlueColor1);
        insertParagraph(report.userComment, comments, LightBlueColor2);
        insertEmptyCell(comments, false);
        outputFile.Add(comments);

        tablesHeight += comments.TotalHeight;
        Console.WriteLine("Written user comments");
      }
      
      Console.WriteLine("starting measurements");      


      // Normal reports start the graphs on a new page. Event reports keep drawing on the page with
      // the tables.
      if (report.reportType == NevroReport.FileType.NormalReport)
        outputFile.NewPage();
      // These are in points. OffsetX is the left margin, MaxX is the margin from the right edge,
      // OffsetY is the distance from the page top to the current graph, and MaxY is each graph's
      // height. rightMargin sets the right margin of the divider, the grid and the strips.
      double graphCanvasOffsetX, graphCanvasOffsetY, graphCanvasMaxX, graphCanvasMaxY,rightMargin;
      
      graphCanvasOffsetX = 20;
      graphCanvasOffsetY = 41;
      rightMargin = 10;
      graphCanvasMaxX = 10;
      graphCanvasMaxY = 98;

      foreach (NevroReport.MeasurementGraph graph in report.MGraphs) {
        foreach (NevroReport.XyGraph xy in graph.Graphs) {
          double xmin, xmax, ymin, ymax, stepx;

          xmin = xy.xmin;
          xmax = xy.xmax;
          ymin = xy.ymin;
          ymax = xy.ymax;
          stepx = xy.width;

          // Each graph gets its own board, 20 pt from the left edge to 10 pt from the right edge,
          // and from offsetY down to offsetY + 98 pt. The x axis spans the graph's width value
          // from xmin, and the y axis runs from ymin to ymax. The board keeps its own copy of the
          // offset, so the increases below only move the next graph.
          DrawingBoard DB = new DrawingBoard(outputFile, writer.DirectContent, graphCanvasOffsetX, graphCanvasOffsetY, outputFile.PageSize.Width - graphCanvasMaxX, graphCanvasOffsetY + graphCanvasMaxY, xmin, xmax, ymin, ymax, stepx);

          //Title
          DB.WriteText(PdfContentByte.ALIGN_LEFT, 10, 20, 215, xy.title);

          // Frames the full data range of the graph.
          DB.DrawSquare(xmin, ymin, xmax, ymax);

          // Without a timestamp, no top axis is drawn but the same 15 pt is reserved. Either way,
          // a graph with bottom labels advances the offset by 15 + 15 + 98 + 3 = 131 pt, so graphs
          // start at 41, 172, 303 and so on.
          if (xy.timestampYear == 0 && xy.timestampMonth == 0 && xy.timestampDay == 0 &&
              xy.timestampHour == 0 && xy.timestampMinute == 0 && xy.timestampSecond == 0) {
            graphCanvasOffsetY += 15;
          } else {
            // With width 3600, step is 300: grid lines every 300 s, and top and bottom labels
            // every 600 s.
            graphCanvasOffsetY += DB.drawTopAxis(stepx / 12, new DateTime(xy.timestampYear,
                                                        xy.timestampMonth,
                                                        xy.timestampDay,
                                                        xy.timestampHour,
                                                        xy.timestampMinute,
                                                        xy.timestampSecond));
          }

          DB.drawLeftAxis(5, true, true);
          graphCanvasOffsetY += DB.drawBottomAxis(stepx / 12, true, true);

          double annotationOffset = 0;
          // Only annotations inside the x range are drawn. Their vertical offset steps 0, 12, 24
          // ... 72, then 84 % 80 = 4, 16 and so on, so neighbouring labels are staggered.
          foreach (NevroReport.AnnotationPoint anns in xy.annotations) {
            if (anns.x >= xmin && anns.x <= xmax) {
              DB.DrawAnnotation(anns.x, annotationOffset, anns.ann);
              annotationOffset = (annotationOffset + 12) % 80;
            }
          }

          foreach (NevroReport.GraphPoint g in xy.dataset) {
            if (g.line) {
              // Line datasets are drawn green at size 3 (0.72 pt); dot datasets are black points
              // with a 0.24 pt radius.
              DB.DrawLine(g.x, g.y, 60, 179, 113, 3);
            } else {
              for (int i = 0; i < g.x.Length; i++) {
                DB.DrawDot(g.x[i], g.y[i], 0, 0, 0, 1);
              }

            }

          }

          graphCanvasOffsetY += graphCanvasMaxY + 3;

          // A dashed rule across the page, 15 pt above the next graph's top. The dash is cleared
          // afterwards so later strokes are solid.
          if (xy.divider) {
            writer.DirectContent.SetLineWidth(2f);
            writer.DirectContent.SetLineDash(2,2,1);
            writer.DirectContent.ResetRGBColorStroke();
            writer.DirectContent.MoveTo(graphCanvasOffsetX / 2, outputFile.PageSize.Height - graphCanvasOffsetY + 15);
            writer.DirectContent.LineTo(outputFile.PageSize.Width - 3 * rightMargin, outputFile.PageSize.Height - graphCanvasOffsetY + 15);
            writer.DirectContent.Stroke();
            writer.DirectContent.SetLineDash(0);
            graphCanvasOffsetY += 4;
          }


          // Starts a new page when the next 98 pt graph would come within 5 pt of the bottom edge.
          if (graphCanvasOffsetY + graphCanvasMaxY > outputFile.PageSize.Height - 5) {
            outputFile.NewPage();
            graphCanvasOffsetY = 41;
          }

          Console.WriteLine("measurement written" + xy.title);
        }
      }

      // Margins for the ECG section, which draws in different page regions than the graphs above.
      graphCanvasOffsetX = 10;
      graphCanvasOffsetY = 10;
      rightMargin = 10;
      graphCanvasMaxX = 10;

      Console.WriteLine("Firt page finished, starting annotations");

      double ecgLineMvHeight, ecgLineNumMv, ecgLineSecondLength, ecgLineLineOffset;
      ecgLineMvHeight = report.ecgLineMvHeight;
      ecgLineNumMv = report.ecgLineNumMv;
      ecgLineSecondLength = report.ecgLineSecondLength;
      // Strips advance by 75 % of their height, so neighbouring strips overlap by a quarter. The
      // last strip of a recording advances by its full height.
      ecgLineLineOffset = 0.75;
      // For example, 10 mm/mV * 4 mV = 40 mm, about 113.4 pt per strip.
      graphCanvasMaxY = iTextSharp.text.Utilities.MillimetersToPoints((float)(ecgLineMvHeight * ecgLineNumMv));
      // On A4, 595 - 10 - 10 = 575 pt, about 202.8 mm wide, and 842 - 20 = 822 pt, about 290 mm
      // high.
      double mmOnPageWidth = iTextSharp.text.Utilities.PointsToMillimeters((float)(outputFile.PageSize.Width - rightMargin - graphCanvasOffsetX));
      double mmOnPageHeight = iTextSharp.text.Utilities.PointsToMillimeters((float)(outputFile.PageSize.Height - 2 * graphCanvasOffsetY));

      // Drawn on DirectContentUnder so the grid stays behind the traces. Data units are
      // millimetres: x 0 to mmOnPageWidth maps to 10 to 585 pt, and y 0 to mmOnPageHeight maps to
      // 10 to 832 pt from the bottom.
      DrawingBoard DB1 = new DrawingBoard(outputFile, writer.DirectContentUnder, graphCanvasOffsetX, graphCanvasOffsetY, outputFile.PageSize.Width - rightMargin, outputFile.PageSize.Height - graphCanvasMaxX, 0, mmOnPageWidth, 0, mmOnPageHeight, mmOnPageWidth);
      // 10 pt plus 5 mm, about 24.2 pt from the top: the first strip's offset on each grid page,
      // just below the grid's top margin band.
      double measurementMargin = 10 + iTextSharp.text.Utilities.MillimetersToPoints(5);
      graphCanvasOffsetY = measurementMargin; 

      // The calibration pulse is refPulse mV tall and onePulse seconds wide. Every strip's samples
      // start right after it, at time onePulse.
      double refPulse = 1;
      double onePulse = 0.2;

      // A grid page is only drawn when there are annotation graphs, full height for a normal
      // report and shortened for an event report.
      if (report.AGraphs.Count > 0 && report.reportType == NevroReport.FileType.NormalReport) {
        DB1.NewMeasurementPage(mmOnPageHeight, mmOnPageWidth, ecgLineMvHeight, ecgLineSecondLength, onePulse, report);
      } else if (report.AGraphs.Count > 0 && report.reportType == NevroReport.FileType.EventReport) {
        // In an event report the grid shares the page with the tables above it, so its height is
        // cut to the share left below them. For example, page 842 and tablesHeight 300 give
        // 100 * 492 / 842, about 58.4 %.
        DB1.NewMeasurementPage(mmOnPageHeight, mmOnPageWidth, ecgLineMvHeight, ecgLineSecondLength, onePulse, report, (100*(outputFile.PageSize.Height-(tablesHeight+50))/outputFile.PageSize.Height), newPage: false);
        // Strips on the event page start below the tables rather than at the top margin.
        graphCanvasOffsetY += tablesHeight - 20;
      }

      foreach (NevroReport.AnnotationGraph graph in report.AGraphs) {
        // Recordings with no samples in any of their lines are skipped entirely.
        int size = 0;
        foreach (double[] l in graph.lines) {
          size += l.Length;
        }

        if (size == 0) {
          continue;
        }

        //measurement that has just started
        if (graphCanvasOffsetY != measurementMargin) {
          graphCanvasOffsetY += graphCanvasMaxY;
          if (graphCanvasOffsetY + graphCanvasMaxY + 10 > outputFile.PageSize.Height) {
            DB1.NewMeasurementPage(mmOnPageHeight, mmOnPageWidth, ecgLineMvHeight, ecgLineSecondLength, onePulse, report);
            graphCanvasOffsetY = measurementMargin;
          }
        }

        // A dashed accent-coloured rule across the page marks where a recording begins, 2 pt above
        // its first strip.
        writer.DirectContent.SetRGBColorStroke(accentColor[0], accentColor[1], accentColor[2]);
        writer.DirectContent.SetLineWidth(2f);
        writer.DirectContent.SetLineDash(2);
        writer.DirectContent.MoveTo(10, outputFile.PageSize.Height - graphCanvasOffsetY + 2);
        writer.DirectContent.LineTo(outputFile.PageSize.Width - 10, outputFile.PageSize.Height - graphCanvasOffsetY + 2);
        writer.DirectContent.Stroke();

        writer.DirectContent.SetColorFill(BaseColor.DARK_GRAY);
        writer.DirectContent.SetFontAndSize(bfTimes, 10);

        String version = graph.gversion;
        // "Gadget: " is prefixed only when the version starts with a digit.
        if (graph.gversion.Length > 0 && Char.IsNumber(graph.gversion[0]))
          version = "Gadget: " + version;

        writer.DirectContent.BeginText();
        // The "#.##" format gives 128.456 as "128.46" and 250 as "250".
        writer.DirectContent.ShowTextAligned(PdfContentByte.ALIGN_LEFT, graph.title
          + " [MobEcg:" + graph.mversion + ", " + version + "] [" + (graph.frequency.ToString("#.##")) + "Hz]", 10, (int)(outputFile.PageSize.Height - graphCanvasOffsetY - 6), 0);
        writer.DirectContent.EndText();

        writer.DirectContent.MoveTo(10, outputFile.PageSize.Height - graphCanvasOffsetY + 2);

        foreach (double[] l in graph.lines) {
          //line data points
          int ecgLineLineLengthOnePage = (int)(report.ecgLineLength * graph.frequency);

          // Steps through the samples one strip at a time. A one-sample array never enters the
          // loop.
          for (int i = 0; i < (l.Length - 1); i += ecgLineLineLengthOnePage) {
            //part of paper taken by the measurement, next page
            if (graphCanvasOffsetY + graphCanvasMaxY > outputFile.PageSize.Height - 5) {
              DB1.NewMeasurementPage(mmOnPageHeight, mmOnPageWidth, ecgLineMvHeight, ecgLineSecondLength, onePulse, report);
              graphCanvasOffsetY = measurementMargin;
            }
            Boolean final = false;
            // The last chunk takes what remains: 6000 samples at 2500 per strip give chunks at 0,
            // 2500 and 5000, the last 1000 long.
            if ((i + ecgLineLineLengthOnePage) >= l.Length) {
              final = true;
              ecgLineLineLengthOnePage = l.Length - i;
            }

            // A chunk shorter than one second of samples is not drawn; only a quarter strip of
            // space is added.
            if (ecgLineLineLengthOnePage < graph.frequency) {
              graphCanvasOffsetY += graphCanvasMaxY * (1 - ecgLineLineOffset);
            } else {
              graphCanvasOffsetX = 15;
              rightMargin = 15;
              // Seconds across the strip: 0.1 s for every ecgLineSecondLength mm. A4 gives 565 pt,
              // about 199.3 mm, so 2.5 mm gives about 7.97 s. Using this as normalWidth matches
              // the strip's time scale to the grid's ticks.
              double maxTime = ((0.1) * iTextSharp.text.Utilities.PointsToMillimeters((float)(outputFile.PageSize.Width - rightMargin - graphCanvasOffsetX))) / ecgLineSecondLength;
              // The y range is ±ecgLineNumMv / 2, so 0 mV runs through the middle of the strip.
              DrawingBoard DB2 = new DrawingBoard(outputFile, writer.DirectContent, graphCanvasOffsetX, graphCanvasOffsetY, outputFile.PageSize.Width - rightMargin, graphCanvasOffsetY + graphCanvasMaxY, 0, maxTime, (-ecgLineNumMv) / 2, (ecgLineNumMv) / 2, maxTime);

              // Calibration pulse: a 0.03 s lead-in, a rise to refPulse, onePulse seconds flat, a
              // fall, and a 0.03 s tail, drawn thicker at size 2.5.
              DB2.DrawLine(new double[]{-0.03, 0, 0, onePulse, onePulse, onePulse+0.03}, new double[]{0, 0, refPulse, refPulse, 0, 0}, 0, 0, 0, 2.5);
              double[] temp = new double[ecgLineLineLengthOnePage];
              Array.Copy(l, i, temp, 0, ecgLineLineLengthOnePage);
              // The label is the time at this chunk's end: startOffset 0 with chunk 2500 to 5000
              // at 250 Hz gives 20 s.
              DB2.DrawECG(onePulse, graph.frequency, temp, 0, 0, 0, 1, graph.errorValue, graph.startOffset + (i + ecgLineLineLengthOnePage) / graph.frequency);

              // The final strip of a recording takes its full height; the others overlap by a
              // quarter.
              if (final) {
                graphCanvasOffsetY += graphCanvasMaxY;
              } else {
                graphCanvasOffsetY += graphCanvasMaxY * ecgLineLineOffset;
              }
            }
          }
        }

        Console.WriteLine("ecg written: " + graph.title);
      }
      Console.WriteLine("Closing file!");

      try {
        // Closing runs OnCloseDocument, which writes the page count into the shared template. A
        // failure here is logged, and Main still returns 0.
        outputFile.Close();
      }
      catch (Exception e) {
        Console.WriteLine("\nError while closing files!:\n" + e.Message + "\n");
      }
      // Flushes the log writer before exit.
      Console.Out.Flush();
      return 0;
    }

  }

}

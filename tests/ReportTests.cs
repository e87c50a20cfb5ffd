using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using Xunit;

namespace ConsoleApplication1.Tests
{
  /// <summary>
  /// Each test starts the program as its users do: a separate process from its build output, with
  /// the logos beside it, run from the repository root so the sample paths inside the indexes are
  /// found.
  /// </summary>
  public class ReportTests : IDisposable
  {
    static readonly string Root = FindRoot();
    readonly List<string> folders = new List<string>();

    static string FindRoot() {
      string dir = AppContext.BaseDirectory;
      while (!Directory.Exists(Path.Combine(dir, "example"))) {
        dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
      }
      return dir;
    }

    public void Dispose() {
      foreach (string folder in folders) {
        Directory.Delete(folder, true);
      }
    }

    static int Run(params string[] args) {
      var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true };
      start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ConsoleApplication1.dll"));
      foreach (string arg in args) {
        start.ArgumentList.Add(arg);
      }
      using Process process = Process.Start(start);
      process.StandardOutput.ReadToEnd();
      Assert.True(process.WaitForExit(120000), "the program did not finish");
      return process.ExitCode;
    }

    string NewFolder() {
      string folder = Directory.CreateTempSubdirectory("ecgreport").FullName;
      folders.Add(folder);
      return folder;
    }

    string CopyExample(string name) {
      string folder = NewFolder();
      foreach (string file in Directory.GetFiles(Path.Combine(Root, "example", name))) {
        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
      }
      return folder;
    }

    /// <summary>A normal report's index with one file in its table and the given parts.</summary>
    string WriteIndex(string version, string patient, string beatsTime, string annotationGraphs = "") {
      string folder = NewFolder();
      File.WriteAllText(Path.Combine(folder, "index.txt"),
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
        "<nevroreport version=\"1\" date=\"2026.12.01\" author=\"QW5h\" VisEcgVersion=\"" + version + "\">\n" +
        "  <patient>\n    <name>Sm9l</name>\n" + patient + "  </patient>\n" +
        "  <beats>\n    <time>" + beatsTime + "</time>\n  </beats>\n" +
        "  <settings>\n    <ecgLineLength>7</ecgLineLength>\n    <ecgLineMvHeight>10</ecgLineMvHeight>\n" +
        "    <ecgLineNumMv>4</ecgLineNumMv>\n    <ecgLineSecondLength>2.5</ecgLineSecondLength>\n  </settings>\n" +
        "  <table>\n    <file>7 2026-11-30|wrist|00:10:00|0|98%|0|50|90|70|5</file>\n  </table>\n" +
        "  <annotationGraphs>\n" + annotationGraphs + "  </annotationGraphs>\n" +
        "</nevroreport>\n");
      return folder;
    }

    static string Graph(string title, string dataFile) {
      return "    <graph>\n      <title>" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(title)) + "</title>\n" +
        "      <frequency>250</frequency>\n      <errorValue>-9999</errorValue>\n" +
        "      <gadgetVersion>1.0</gadgetVersion>\n      <MobEcgVersion>2</MobEcgVersion>\n" +
        "      <data>" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(dataFile)) + "</data>\n    </graph>\n";
    }

    /// <summary>Writes report.pdf for the folder, expecting exit 0, and gives the words of each page
    /// joined by single spaces.</summary>
    static string[] Report(string folder) {
      string pdf = Path.Combine(folder, "report.pdf");
      Assert.Equal(0, Run(folder, pdf));
      using PdfDocument document = PdfDocument.Open(pdf);
      return document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))).ToArray();
    }

    [Fact]
    public void NormalReportHoldsTablesGraphsAndStrips() {
      string[] pages = Report(CopyExample("normal"));
      string text = string.Join("\n", pages);
      foreach (string expected in new[] { "Patient Janez Kranjc", "Age [years] 54", "Weight [kg] 82.5", "Born 1972-03-14",
                                          "Gender male", "Beat time: 00:58:41", "Beats: 4321 detected", "Average: 74 BPM",
                                          "STD: 6.2", "Max avg: 96 BPM", "Min avg: 55 BPM", "Folder: Holter 2026-11-30",
                                          "Activities: 3 (shown 2)", "Discomfort: 1 (shown 1)", "2 (shown 2)",
                                          "Report by: Dr. Ana Novak", "Patient reports palpitations",
                                          "1 2026-11-30 chest 00:30:00 00:00:12 99.1% 2 58 94 73 5.9",
                                          "2 2026-11-30 chest 00:30:00 00:00:03 99.6% 1 55 96 75 6.4",
                                          "Heart rate [BPM]", "Deviation of beat time [ms]",
                                          "walking [MobEcg:3.2, Gadget: 1.4] [250Hz]", "dizziness [MobEcg:3.2, proto] [250Hz]" }) {
        Assert.Contains(expected, text);
      }
      Assert.All(pages, page => Assert.Contains("ECG automatic report", page));
      Assert.Contains(pages.Length + " / " + pages.Length, pages.Last());
    }

    [Fact]
    public void EventReportPutsTablesAndStripOnTheFirstPage() {
      string[] pages = Report(CopyExample("event"));
      Assert.Equal(2, pages[0].Split("Palpitations").Length - 1);
      foreach (string expected in new[] { "Annotation:", "Time: 2026-11-30 08:41:07", "Timestamp: 2467s",
                                          "measurement_0002.ecg", "File start: 2026-11-30 08:30:00", "Position left chest",
                                          "Report by: Dr. Ana Novak", "Event marked by the patient.",
                                          "Palpitations [MobEcg:3.2, Gadget: 1.4] [250Hz]", "1 / 1" }) {
        Assert.Contains(expected, pages[0]);
      }
      Assert.Single(pages);
    }

    [Fact]
    public void MalformedIndexIsRepairedAndStillReported() {
      // The first '<' is followed by a space, the second opens a tag that "</time>" ends.
      string folder = WriteIndex("3.1", "", "a < b & c <d e");

      string page = Report(folder)[0];
      Assert.Contains("Patient Joe", page);
      Assert.Contains("Beat time: a < b & c <d e", page);
      string log = File.ReadAllText(Path.Combine(folder, "log.txt"));
      Assert.Contains("Fixing: ", log);
      Assert.Contains("<time>a &lt; b &amp; c &lt;d e</time>", log);
    }

    [Fact]
    public void BadInputGivesItsExitCode() {
      string empty = NewFolder();
      string notAFolder = Path.Combine(empty, "file.txt");
      File.WriteAllText(notAFolder, "");

      Assert.Equal(1, Run());
      Assert.Equal(1, Run(empty));
      Assert.Equal(2, Run(notAFolder, Path.Combine(empty, "out.pdf")));
      Assert.Equal(3, Run(empty, Path.Combine(empty, "out.pdf")));
      Assert.Equal(5, Run(CopyExample("event"), Path.Combine(empty, "missing", "out.pdf")));

      // An index cut short ends on an empty line, and a tag left open up to the next line leaves
      // nothing to replace on that line: neither can be repaired.
      string cut = CopyExample("normal");
      string index = Path.Combine(cut, "index.txt");
      File.WriteAllText(index, File.ReadAllText(index).Replace("</nevroreport>", ""));
      Assert.Equal(4, Run(cut, Path.Combine(cut, "out.pdf")));
      string open = WriteIndex("3.1", "", "a <b c\n");
      Assert.Equal(4, Run(open, Path.Combine(open, "out.pdf")));
    }

    [Fact]
    public void ParseIsLoggedInTheInputFolder() {
      string folder = CopyExample("event");

      Assert.Equal(0, Run(folder, Path.Combine(folder, "report.pdf")));

      string log = File.ReadAllText(Path.Combine(folder, "log.txt"));
      Assert.Contains("\nnevroreport\n", log);
      Assert.Contains("\n event\n", log);
      Assert.Contains("\n  name\n   #text\n", log);
      Assert.Contains("left chest", log);
      Assert.Contains("--------------- START PARSED XML --------", log);
      Assert.Contains("<measurementTime>2467</measurementTime>", log);
    }

    [Fact]
    public void ReportRulesHold() {
      // One file in the table: no charts, so no WMF is read. Age and weight that are not numbers
      // show blank. The version is cut at its first '-', and a recording with no samples is
      // skipped. The "Gadget: " rule is read in the normal report's strip titles.
      string empty = NewFolder();
      File.WriteAllBytes(Path.Combine(empty, "empty.bin"), new byte[0]);
      string folder = WriteIndex("3.1-rc2", "    <age>dW5rbm93bg==</age>\n    <weight>Pz8=</weight>\n", "01:00:00",
        Graph("Silent", Path.Combine(empty, "empty.bin")) + Graph("Burst", "example/event/ecg.bin"));

      string text = string.Join("\n", Report(folder));
      Assert.Contains("VisEcg: 3.1 ", text);
      Assert.DoesNotContain("rc2", text);
      Assert.Contains("Age [years] Beats:", text);
      Assert.Contains("Weight [kg] STD:", text);
      Assert.Contains("7 2026-11-30 wrist", text);
      Assert.Contains("Burst [MobEcg:2, Gadget: 1.0] [250Hz]", text);
      Assert.DoesNotContain("Silent", text);

      Assert.Contains("VisEcg: 3.1 build 7", Report(WriteIndex("3.1 build 7", "", "01:00:00"))[0]);

      // With several files, a missing chart is left out and the rest is still written.
      string noChart = CopyExample("normal");
      File.Delete(Path.Combine(noChart, "overview.wmf"));
      Assert.Contains("1 2026-11-30 chest", string.Join("\n", Report(noChart)));
    }
  }
}

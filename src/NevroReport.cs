/*
 * Stores a parsed report as plain fields and lists, with no logic beyond storing and appending.
 * NevroReportClass holds one instance of each section class plus the two graph lists. Its string
 * and section fields start as empty strings and new objects, so a reader can print a section the
 * input left out without null checks. MeasurementGraph nests XyGraph panels, each holding
 * GraphPoint series and AnnotationPoint labels, while AnnotationGraph keeps its sample runs as
 * plain arrays.
 */
using System;
using System.Collections.Generic;

// The report model: ComputeNode fills it from the index file and Main reads it to write the PDF.
namespace NevroReport
{
  public enum FileType { NormalReport, EventReport }

  public class NevroReportClass
  {
    /// <summary>
    /// An enum field starts at zero, so a report stays NormalReport unless this is assigned.
    /// </summary>
    public FileType reportType;
    public double Version;
    public String Date = "";
    public String Author = "";
    public String VisEcgVersion = "";
    public String EcgPosition = "";
    public String userComment = "";
    public User User = new User();
    public Folder Folder = new Folder();
    public Beats Beats = new Beats();
    public Annotations Annotations = new Annotations();
    public Table Table = new Table();
    public Event OneEvent = new Event();
    public double ecgLineLength, ecgLineMvHeight, ecgLineNumMv, ecgLineSecondLength;
    public double generalFreq;
    public List<MeasurementGraph> MGraphs = new List<MeasurementGraph>();
    public List<AnnotationGraph> AGraphs = new List<AnnotationGraph>();
  }

  public class User
  {
    public String name = "";
    /// <summary>
    /// Age and weight stay -1 until set replaces them, which keeps an unset value apart from any
    /// non-negative reading.
    /// </summary>
    public double age = -1;
    public double weight = -1;
    public String gender = "";
    public String birthDate = "";

    /// <summary>
    /// Overwrites all five fields together, so a caller without some value must pass it explicitly
    /// or lose the current one.
    /// </summary>
    public void set(String name, double age, double weight, String gender, String born) {
      this.name = name;
      this.age = age;
      this.weight = weight;
      this.gender = gender;
      this.birthDate = born;
    }
  }

  public class Folder
  {
    public String name = "", start = "", stop = "";
  }

  public class Beats
  {
    public String time = "", number = "", average = "", maxAverage = "", minAverage = "", deviation = "";
  }

  public class Annotation
  {
    public String text = "";
    public int number, shown;
  }

  public class Annotations
  {
    public Annotation activities = new Annotation();
    public Annotation health = new Annotation();
    public Annotation user = new Annotation();
  }

  /// <summary>
  /// Each file line holds the ten '|'-separated fields of one row of the table of files.
  /// </summary>
  public class Table
  {
    List<String> files = new List<String>();

    public void addString(String line) {
      files.Add(line);
    }

    /// <summary>
    /// Returns the stored list itself, not a copy, so rows a caller adds or removes also change
    /// numFiles.
    /// </summary>
    public List<String> getFiles() {
      return files;
    }

    public int numFiles() {
      return files.Count;
    }
  }

  public class Event
  {
    public String name = "", time = "", measurementTime = "", filename = "", fileStart = "";
  }

  public class MeasurementGraph
  {
    public List<XyGraph> Graphs = new List<XyGraph>();
  }

  public class XyGraph
  {
    public double xmin, xmax, ymin, ymax, width;
    public bool divider;
    public String title = "";
    /// <summary>
    /// UInt16 holds 0 to 65535, which covers a four-digit year.
    /// </summary>
    public UInt16 timestampYear, timestampMonth, timestampDay, timestampHour, timestampMinute, timestampSecond;
    public List<GraphPoint> dataset = new List<GraphPoint>();
    public List<AnnotationPoint> annotations = new List<AnnotationPoint>();
  }

  /// <summary>
  /// One series of a measurement graph: a line when line is true, otherwise dots.
  /// </summary>
  public class GraphPoint
  {
    public double[] x, y;
    public bool line;

    /// <summary>
    /// Keeps the given arrays by reference, so later writes to them show up in this series.
    /// </summary>
    public GraphPoint(double[] x, double[] y, bool line) {
      this.x = x;
      this.y = y;
      this.line = line;
    }
  }

  public class AnnotationPoint
  {
    public double x, y;
    public String ann;

    public AnnotationPoint(double x, double y, String ann) {
      this.x = x;
      this.y = y;
      this.ann = ann;
    }
  }

  /// <summary>
  /// An ECG recording: each entry of lines is one run of samples at frequency Hz.
  /// </summary>
  public class AnnotationGraph
  {
    public double frequency, errorValue, startOffset;
    public String title = "", gversion = "", mversion = "";
    public List<double[]> lines = new List<double[]>();

    /// <summary>
    /// Appends in arrival order, so lines[0] is the first run added.
    /// </summary>
    public void Add(double[] line) {
      lines.Add(line);
    }
  }
}

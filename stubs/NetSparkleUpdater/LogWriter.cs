// Stand-in for the NetSparkleUpdater package: the updater's log, to Trace and, when asked, the console.
using System.Diagnostics;

namespace NetSparkleUpdater;

public class LogWriter
{
  public LogWriter(bool printDiagnosticToConsole = false) => PrintDiagnosticToConsole = printDiagnosticToConsole;

  public bool PrintDiagnosticToConsole { get; set; }

  public virtual void PrintMessage(string message, params object[] arguments)
  {
    var text = "netsparkle: " + (arguments.Length > 0 ? string.Format(message, arguments) : message);
    if (PrintDiagnosticToConsole)
      Console.WriteLine(text);
    else
      Trace.WriteLine(text);
  }
}

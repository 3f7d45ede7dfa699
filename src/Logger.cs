/*
 * A process-wide log that writes each message to a file with a timestamp and also to the console.
 * All access goes through the static members, which create the single instance on first use with a
 * fixed file name. SetFile and RenameFile switch the file later. Opening a file moves its path
 * into a "log" directory and writes a version line first.
 */
using System;
using System.IO;

using System.Reflection;

namespace GalbeTra
{
  public class Logger : IDisposable
  {
    private StreamWriter logfile;
    private string logFilename;
    private static Logger inst;
    private bool printTimestamp = false;

    private Logger() { } // no default constructor;
    private Logger(string filename)
    {
      inst = this; // registered first, so what setFile logs comes back to this instance
      setFile(filename);
    }

    public static Logger Instance
    {
      get
      {
        if (inst == null)
          inst = new Logger("LibWall.log");

        return inst;
      }
    }

    public static string Filename { get { return Instance.filename; } }
    public static bool PrintTimestamp { get { return Instance.printTimestamp; } set { Instance.printTimestamp = value; } }

    public static void SetFile(string filename)
    {
      // Makes sure the file is set in all potential
      // cases, while still not potentially reopening
      // an existing file on a singleton.
      if (inst == null)
        inst = new Logger(filename);
      else
        Instance.setFile(filename);
    }

    public static void RenameFile(string filename)
    {
      Instance.renameFile(filename);
    }

    public static void Off() { Instance.off(); }
    public static void WriteLine(string message) { Instance.writeLine(message); }
    public static void Flush() { Instance.flush(); }

    private string filename { get { return logFilename; } }

    private void setFile(string filename)
    {
      off();
      logFilename = filename;
      // An empty name turns file output off, while console output continues.
      if (filename.Length > 0)
      {
        logFilename = filename = Utils.MigrateFile(filename, "log");
        try
        {
          logfile = new StreamWriter(filename, false);
        }
        catch (Exception e)
        {
          // if we got an exception, try again with a new filename.
          try
          {
            // If the file cannot be opened, the same name with ".01" appended is tried; if that
            // also fails, only the console is written.
            logfile = new StreamWriter(filename + ".01", false);
            writeLine("Exception caught while trying to open " + filename + ": " + e.Message);
          }
          catch
          {
            logfile = null;
          }
        }
			}
			else
      {
        logfile = null;
      }
      writeLine("MiviTia version " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
    }

    private void renameFile(string filename)
    {
      flush();
      // Needs an open log file. The file is closed before the move and reopened for appending
      // under whichever name holds it afterwards.
      logfile.Close();
      try
      {
        // An existing file at the target is deleted so File.Move can take its name.
        if (File.Exists(filename))
          File.Delete(filename);
        File.Move(logFilename, filename);
        logFilename = filename;
      } catch (Exception e) {
        System.Console.WriteLine("Moving log file failed: " + e.Message);
      }
      logfile = new StreamWriter(logFilename, true);
    }

    private void writeLine(string message)
    {
      // just to make it stop complaining about a \r on carriage return
      message = message.TrimEnd();
      // Each line of a multi-line message gets its own timestamp in the file; the console shows
      // timestamps only when PrintTimestamp is set.
      string[] lines = message.Split('\n');
      if (logfile != null)
      {
        foreach (string line in lines)
          logfile.WriteLine("[" + DateTime.Now.ToString() + "] " + line);
      }
      foreach (string line in lines)
      {
        if (printTimestamp)
          System.Console.WriteLine("[" + DateTime.Now.ToString() + "] " + line);
        else
          System.Console.WriteLine(line);
      }
      // Flushed after every message, so the file holds everything written so far.
      flush();
    }

    private void flush()
    {
      if (logfile != null)
        logfile.Flush();
    }

    public void Dispose()
    {
      Flush();
      if (logfile != null)
        logfile.Dispose();
    }

    /// <summary>
    /// Leaves logfile null, so writeLine and flush skip the file afterwards.
    /// </summary>
    private void off() { if (logfile != null) { logfile.Close(); } logfile = null; }
  }
}

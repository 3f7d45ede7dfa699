/*
 * Checks the process-wide Logger. On first use it moves an old LibWall.log into log/, it keeps its
 * file through SetFile and RenameFile, and it echoes every line to the console. Off stops writing
 * to the file but not to the console. Also checks the padding done by Utils.UserNumber.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace GalbeTra.Tests;

public class LoggerTests
{
  [Fact]
  public void WritesToLogAndConsoleAndKeepsItsFileThroughARename()
  {
    // First use, with an old log in the working directory, moves it into log/.
    Logger.Off();
    // Clears the private static instance, so the next WriteLine acts as a first use.
    typeof(Logger).GetField("inst", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    Directory.CreateDirectory("log");
    File.Delete(Path.Combine("log", "LibWall.log"));
    File.WriteAllText("LibWall.log", "old");
    Logger.WriteLine("start");
    Assert.Equal(Path.Combine("log", "LibWall.log"), Logger.Filename);
    Assert.False(File.Exists("LibWall.log"));

    TextWriter console = Console.Out;
    var captured = new StringWriter();
    Console.SetOut(captured);
    try
    {
      Logger.SetFile("test.log");
      Assert.Equal(Path.Combine("log", "test.log"), Logger.Filename);
      Logger.WriteLine("one");
      // The new name is used as given, outside log/, and the old file is gone.
      Logger.RenameFile("renamed.log");
      Logger.PrintTimestamp = true;
      // Each line of the message becomes its own log line, and the trailing line break adds no
      // empty line. The file has four lines, one of them ahead of "one", and every line carries a
      // bracket prefix.
      Logger.WriteLine("two\nthree\r\n");
      Logger.PrintTimestamp = false;
      Logger.Flush();

      Assert.Equal("renamed.log", Logger.Filename);
      Assert.False(File.Exists(Path.Combine("log", "test.log")));
      string[] lines = File.ReadAllLines("renamed.log");
      Assert.Equal(4, lines.Length);
      Assert.All(lines, l => Assert.Matches(@"^\[.+\] ", l));
      Assert.EndsWith("] one", lines[1]);
      Assert.EndsWith("] three", lines[3]);

      // After Off, "four" still reaches the console but not the file.
      Logger.Off();
      Logger.WriteLine("four");
      Assert.Equal(4, File.ReadAllLines("renamed.log").Length);

      string[] shown = captured.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
      Assert.Equal(new[] { "one", "two", "three", "four" }, shown.Skip(1).Select(l => Regex.Replace(l, @"^\[.+\] ", "")));
      // The console shows "one" bare and gives "two" a bracket prefix once PrintTimestamp is set.
      Assert.Equal("one", shown[1]);
      Assert.StartsWith("[", shown[2]);
    }
    finally
    {
      Console.SetOut(console);
    }
  }

  [Fact]
  public void UserNumberIsTheUnitPaddedToTwoDigits()
  {
    // "7" pads to "07", "123" stays as it is, and an unset variable gives "00".
    Environment.SetEnvironmentVariable("unit", "7");
    Assert.Equal("07", Utils.UserNumber());
    Environment.SetEnvironmentVariable("unit", "123");
    Assert.Equal("123", Utils.UserNumber());
    Environment.SetEnvironmentVariable("unit", null);
    Assert.Equal("00", Utils.UserNumber());
  }
}

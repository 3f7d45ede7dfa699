/*
 * Static helpers that move a file into a subdirectory and read a zero-padded number from the
 * environment.
 */
using System;
using System.IO;

namespace GalbeTra
{
  public class Utils
  {
    public static string MigrateFile(string filename, string directory)
    {
      try
      {
        Directory.CreateDirectory(directory);
      }
      catch (Exception e)
      {
        Logger.WriteLine("Unable to create directory: " + e.Message);
      }
      // A copy already in the directory wins; otherwise a file at the plain path is moved in, and
      // if the move fails the plain path is returned. With neither present the combined directory
      // path is returned, for example Path.Combine("conf", "app.ini").
      string res = Path.Combine(directory, filename);
      if (File.Exists(res))
        return res;
      else if (File.Exists(filename))
      {
        Logger.WriteLine("Migrating " + filename + " to directory " + directory);
        try
        {
          File.Move(filename, res);
        }
        catch (Exception e)
        {
          Logger.WriteLine("Unable to move file: " + e.Message);
          return filename;
        }
      }
      return res;
    }

    public static string UserNumber()
    {
      // An unset "unit" variable is treated as empty.
      string unitNumber = Environment.GetEnvironmentVariable("unit");
      if (unitNumber == null)
        unitNumber = "";
      // pad unit number on left hand side with zeros
      while (unitNumber.Length < 2)
        unitNumber = "0" + unitNumber;
      // For example "7" gives "07", unset gives "00", and "123" is returned unchanged.
      return unitNumber;
    }
  }
}

/*
 * Checks IniFile against files written by the Load helper. Section and key names match regardless
 * of case. A key missing from a section falls back to the default section, named "" or "default",
 * and then to the defaults dictionary. Typed getters and setters convert values, and a setter
 * refuses to change the type of a key that already exists.
 */
using System.Collections;
using Xunit;

namespace GalbeTra.Tests;

public class IniFileTests
{
  // Writes name in the working directory, where IniFile finds it and moves it into conf/.
  static IniFile Load(string name, Dictionary<string, string> defaults, params string[] lines)
  {
    Directory.CreateDirectory("conf");
    // Removes any conf copy left by an earlier run, so the test starts from the lines written
    // below.
    File.Delete(Path.Combine("conf", name));
    File.WriteAllLines(name, lines);
    // Passing null for defaults selects the one-argument constructor.
    return defaults == null ? new IniFile(name) : new IniFile(name, defaults);
  }

  [Fact]
  public void ReadsSectionsAndFallsBackToTheDefaultSection()
  {
    var defaults = new Dictionary<string, string> { { "timeout", "30" }, { "host", "localhost" } };
    IniFile ini = Load("read.ini", defaults,
      "; a comment", "name=demo", "Ratio=0.5", "debug = yes", "", "[Server]", "port=9090", "debug=0", "flag");

    Assert.True(ini.FileLoaded);
    Assert.False(File.Exists("read.ini"));
    Assert.True(File.Exists(Path.Combine("conf", "read.ini")));
    // A line starting with ';' is not stored as a key.
    Assert.False(ini.KeyExists("", "; a comment"));
    Assert.Equal("demo", ini.Get("", "name"));
    // "name" is absent from [Server], so it is read from the default section.
    Assert.Equal("demo", ini.Get("server", "name"));
    // A line with no '=' gives a key whose value is the empty string.
    Assert.Equal("", ini.Get("Server", "flag"));
    Assert.Equal(9090, ini.GetInteger("SERVER", "Port"));
    // "timeout" is in neither section, so it comes from the defaults dictionary as 30.
    Assert.Equal(30, ini.GetInteger("server", "timeout"));
    Assert.Equal("localhost", ini.Get("nosuch", "host"));
    Assert.Equal(0.5f, ini.GetFloat("server", "ratio"));
    // Spaces around '=' are allowed, and "yes" reads as true, while [Server]'s "0" reads as false.
    Assert.True(ini.GetBool("", "debug", false));
    Assert.False(ini.GetBool("server", "debug", true));
    Assert.True(ini.GetBool("server", "missing", true));
    // A value that is not a number, such as "demo", reads as 0.
    Assert.Equal(0, ini.GetInteger("", "name"));
  }

  [Fact]
  public void MissingFileLeavesOnlyTheDefaults()
  {
    Directory.CreateDirectory("conf");
    File.Delete(Path.Combine("conf", "missing.ini"));
    var ini = new IniFile("missing.ini", new Dictionary<string, string> { { "port", "8080" } });
    Assert.False(ini.FileLoaded);
    Assert.Equal(8080, ini.GetInteger("server", "port"));
    // A key found nowhere gives the empty string.
    Assert.Equal("", ini.Get("", "name"));
  }

  [Fact]
  public void SettersGuardTheTypeOfAnExistingKey()
  {
    IniFile ini = Load("set.ini", null, "name=demo", "count=1", "on=true", "[S]", "ratio=0.5");

    // "name" holds text, so SetInt is refused and the value stays "demo".
    ReturnCode refused = ini.SetInt("", "name", 3);
    Assert.False(refused.Success);
    Assert.Equal("Attempted to overwrite a key of a different type.", refused.Message);
    Assert.False(ini.SetBool("", "count", true).Success);
    Assert.False(ini.SetFloat("", "name", 1.5f).Success);
    Assert.Equal("demo", ini.Get("", "name"));

    Assert.True(ini.SetInt("", "count", 7).Success);
    Assert.True(ini.SetBool("", "on", false).Success);
    Assert.True(ini.SetFloat("s", "ratio", 2.5f).Success);
    Assert.True(ini.Set("", "K", "v").Success);
    // Setting a key in a section that does not exist yet creates the section.
    Assert.True(ini.SetInt("New", "n", 4).Success);
    Assert.Equal(7, ini.GetInteger("", "count"));
    Assert.False(ini.GetBool("", "on", true));
    Assert.Equal(2.5f, ini.GetFloat("S", "ratio"));
    Assert.Equal("v", ini.Get("default", "k"));
    Assert.Equal(4, ini.GetInteger("new", "n"));
  }

  [Fact]
  public void HashtableTakesTheSectionOverTheDefaults()
  {
    IniFile ini = Load("table.ini", null, "port=8080", "ratio=0.5", "debug=yes", "name=demo", "[Server]", "Port=9090");

    // Values come back typed as int, float, bool or string. "Port=9090" in [Server] overrides the
    // default section's "port=8080" under the lower-case key.
    Hashtable server = ini.GetHashtable("server");
    Assert.Equal(9090, server["port"]);
    Assert.Equal(0.5f, server["ratio"]);
    Assert.Equal(true, server["debug"]);
    Assert.Equal("demo", server["name"]);
    // With no argument, or an unknown section, only the default section's values are returned.
    Assert.Equal(8080, ini.GetHashtable()["port"]);
    Assert.Equal(8080, ini.GetHashtable("nosuch")["port"]);
  }
}

/*
 * Parses INI-style text into sections of lowercase keys with string values, and reads them back as
 * strings, integers, floats or booleans. Lookups fall back to the "default" section, which holds
 * lines before any header plus any default values given at construction. LoadFile moves the path
 * into a "conf" directory, resets the data through init and parses the file. Set and its typed
 * variants write into the same dictionaries, and GetHashtable lays one section over the defaults
 * as typed values.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Collections;

namespace GalbeTra
{
  public class IniFile
  {
    /// <summary>
    /// Maps section name to key-value map; Load and Set store names and keys lowercased, and init
    /// always adds "default".
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> data;
		private bool fileLoaded;
    /// <summary>
    /// Copied into the "default" section by init; only the two-argument constructor sets it, before
    /// LoadFile runs init.
    /// </summary>
    private Dictionary<string, string> defaultValues;
    public bool FileLoaded { get { return fileLoaded; } }

    public IniFile() { init(); }
    // a default value dictionary you can send will allow us to write a function to pass constants out as a hashtable.
    public IniFile(string filename) { LoadFile(filename); }
    public IniFile(string Filename, Dictionary<string, string> DefaultValues) 
    { 
      defaultValues = DefaultValues;
      LoadFile(Filename);
    }

		/// <summary>
		/// Discards any loaded data, so a second LoadFile replaces the data rather than merging
		/// into it.
		/// </summary>
		private void init()
		{
			fileLoaded = false;
			data = new Dictionary<string, Dictionary<string, string>>();
	    if (defaultValues != null)
		    data["default"] = new Dictionary<string, string>(defaultValues); 
	    else
				data["default"] = new Dictionary<string, string>();
		}

    // this allows us to directly access the dictionary to do more complex things.
		public Dictionary<string, Dictionary<string, string>> Dictionary { get { return data; } }

    // Load an ini file into data.  Anything that's loaded without a section name
    // gets loaded into a section called "default".
		public void Load(string[] rawfile)
		{
			string section = "default";
			foreach (string raw in rawfile)
			{
				string trimmed = raw.Trim();
				// Only lines that begin with ';' are comments; a ';' after other text stays part
				// of the value.
				if (trimmed.StartsWith(";") || trimmed.Length == 0)
				{
					// Skip any comments (; at the beginning of line) or blank line
					continue;
				}
				if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
				{
					// The brackets are stripped and the name lowercased; a repeated header starts
					// that section empty again, dropping its earlier keys.
					trimmed = trimmed.Substring(1, trimmed.Length - 2).ToLower();
					data[trimmed] = new Dictionary<string, string>();
					section = trimmed;
				}
				else
				{
					// Splits at the first '=' only, so "url=a=b" gives the key "url" and the value
					// "a=b".
					string[] parts = trimmed.Split(new char[] {'='}, 2);
					// A line without '=' is stored as a key with an empty value.
					if (parts.Length == 1)
						data[section][parts[0].ToLower()] = "";
					else
            data[section][parts[0].Trim().ToLower()] = parts[1].Trim();
				}
			}
		}

		public void LoadFile(string filename)
		{
      // The path is resolved inside "conf", and a file found at the plain path is moved there
      // first.
      filename = Utils.MigrateFile(filename, "conf");
			init();
			if (!File.Exists(filename))
			{
				Logger.WriteLine("Unable to load non-existant file " + filename);
			}
			else
			{
				try
				{
					Load(File.ReadAllLines(filename));
					// Set only after a full parse; if reading or parsing throws, the sections
					// parsed before the failure stay in data.
					fileLoaded = true;
				}
				catch (Exception e)
				{
					fileLoaded = false;
					Logger.WriteLine("Unable to load ini file: " + e.Message);
				}
			}
		}

		public bool SectionExists(string sect)
		{
			// An empty name counts as the default section, which init always creates.
			if (sect == "")
				return true;
			return data.ContainsKey(sect.ToLower());
		}

		public bool KeyExists(string sect, string key)
		{
			sect = sect.ToLower(); // just for ease of use.
			if (sect == "")
				sect = "default";
			else
			{
				if (!SectionExists(sect))
					return false;
			}
			return data[sect].ContainsKey(key.ToLower());
		}

		public bool IsInteger(string sect, string key)
		{
			// A key missing from the section is checked in default instead, the same way Get
			// resolves values.
			if (!KeyExists(sect, key))
			{
				sect = "default";
				if (!KeyExists(sect, key))
					return false;
			}
			int val;
			// TryParse follows the current culture; for example "42" passes, while "4.2" and ""
			// fail.
			if (int.TryParse(Get(sect, key), out val))
			{
				return true;
			}
			return false;
		}

		public int GetInteger(string sect, string key)
		{
			// Falls back to default when the section's value is missing or not an integer, and
			// returns 0 when neither has one. For example, "abc" in [net] with port=80 in default
			// gives 80.
			if (!IsInteger(sect, key))
			{
				sect = "default";
				if (!IsInteger(sect, key))
					return 0;
			}
			int val;
			int.TryParse(Get(sect, key), out val);
			return val;
		}

		public bool IsFloat(string sect, string key)
		{
			if (!KeyExists(sect, key))
			{
				sect = "default";
				if (!KeyExists(sect, key))
					return false;
			}
			float val;
			// float.TryParse follows the current culture, so which decimal separator is accepted
			// depends on it.
			if (float.TryParse(Get(sect, key), out val))
				return true;
			return false;
		}

		public float GetFloat(string sect, string key)
		{
			if (!IsFloat(sect, key))
			{
				sect = "default";
				if (!IsFloat(sect, key))
					return 0.0f;
			}
			float val;
			float.TryParse(Get(sect, key), out val);
			return val;
		}

		public bool IsBool(string sect, string key)
		{
			if (!KeyExists(sect, key))
			{
				sect = "default";
				if (!KeyExists(sect, key))
					return false;
			}
			// Only true, yes, false and no count, in any case; "1" and "0" are not booleans here,
			// though GetBool reads them as integers.
			switch (Get(sect, key).ToLower())
			{
				case "true":
				case "yes":
				case "false":
				case "no":
					return true;
				default:
					return false;
			}
		}

		public bool GetBool(string sect, string key, bool def)
		{
			key = key.ToLower(); // again, just for ease of use.
			if (!KeyExists(sect, key))
			{
			  sect = "default";
			  if (!KeyExists("default", key))
				  return def;
			}
			// Any accepted word other than false or no means true.
			if (IsBool(sect, key))
			{
			  switch (Get(sect, key).ToLower())
			  {
				  case "false":
				  case "no":
					  return false;
				  default:
					  return true;
			  }
			}
		  // A value that is not a word is read as an integer: zero is false and any other integer
		  // is true, so "2" gives true.
		  if (IsInteger(sect, key))
		  {
			  if (GetInteger(sect, key) == 0)
				  return false;
			  return true;
		  }
			// Values that are neither words nor integers return the caller's default.
			return def;
		}

		public string Get(string sect, string key)
		{
			key = key.ToLower();
			sect = sect.ToLower();
			if (sect == "")
				sect = "default";
			// A key missing from the section is looked up in default, and an empty string is
			// returned when neither has it.
			if (!KeyExists(sect, key))
			{
        if (KeyExists("default", key))
          return data["default"][key];
        return "";
			}
			return data[sect][key];
		}

		public ReturnCode Set(string Section, string Key, string Value)
		{
			// Keys and section names are lowercased to match what Load stores; the value is kept
			// exactly as given.
			Key = Key.ToLower();
			Section = Section.ToLower();
			if (Section == "")
				Section = "default";
			if (!SectionExists(Section))
				data[Section] = new Dictionary<string, string>();
			data[Section][Key] = Value;
			// Always reports success.
			return new ReturnCode(true, "");
		}

		public ReturnCode SetInt(string Section, string Key, int Value)
		{
			Key = Key.ToLower();
			Section = Section.ToLower();
			// Refuses to replace an existing value in this section that does not parse as an
			// integer; a missing key is simply added.
			if (KeyExists(Section, Key))
			{
				if (!IsInteger(Section, Key))
					return new ReturnCode(false, "Attempted to overwrite a key of a different type.");
			}
			return Set(Section, Key, Value.ToString());
		}

		public ReturnCode SetBool(string Section, string Key, bool Value)
		{
			Key = Key.ToLower();
			Section = Section.ToLower();
			if (KeyExists(Section, Key))
			{
				if (!IsBool(Section, Key))
					return new ReturnCode(false, "Attempted to overwrite a key of a different type.");
			}
			// bool.ToString writes "True" or "False", which IsBool and GetBool accept because they
			// compare lowercased.
			return Set(Section, Key, Value.ToString());
		}

		public ReturnCode SetFloat(string Section, string Key, float Value)
		{
			Key = Key.ToLower();
			Section = Section.ToLower();
			if (KeyExists(Section, Key))
			{
				if (!IsFloat(Section, Key))
					return new ReturnCode(false, "Attempted to overwrite a key of a different type.");
			}
			// float.ToString uses the current culture, the same culture float.TryParse reads it
			// back with.
			return Set(Section, Key, Value.ToString());
		}

    public Hashtable GetHashtable()
    {
      return GetHashtable("default");
    }

    /// <summary>
    /// Default keys are added first, then the section's own keys replace them. Each value is tried
    /// as a bool, then an integer, then a float, and is otherwise kept as a string, so "1" becomes
    /// an int and "1.5" a float.
    /// </summary>
    public Hashtable GetHashtable(string section)
    {
      // Clone the default section into the hashtable.
      Hashtable table = new Hashtable();
      foreach (KeyValuePair<string, string> kvp in data["default"])
      {
        if (IsBool("default", kvp.Key))
            table.Add(kvp.Key, GetBool("default", kvp.Key, false));
        else if (IsInteger("default", kvp.Key))
            table.Add(kvp.Key, GetInteger("default", kvp.Key));
        else if (IsFloat("default", kvp.Key))
            table.Add(kvp.Key, GetFloat("default", kvp.Key));
        else
            table.Add(kvp.Key, Get("default", kvp.Key));
      }
      // An unknown section returns just the default values.
      if (section == "default" || !SectionExists(section))
        return table;
      // Override all keys found in the default section with values from the correct
      // section if they exist.
      foreach (KeyValuePair<string, string> kvp in data[section.ToLower()])
      {
        // Removed first because Hashtable.Add throws on a duplicate key.
        if (table.ContainsKey(kvp.Key))
          table.Remove(kvp.Key);
        if (IsBool(section, kvp.Key))
            table.Add(kvp.Key, GetBool(section, kvp.Key, false));
        else if (IsInteger(section, kvp.Key))
            table.Add(kvp.Key, GetInteger(section, kvp.Key));
        else if (IsFloat(section, kvp.Key))
            table.Add(kvp.Key, GetFloat(section, kvp.Key));
        else
            table.Add(kvp.Key, Get(section, kvp.Key));
      }
      return table;
    }
  }
}

using System;
using System.Collections.Generic;
using Microsoft.Win32;

/// <summary>
/// The program's settings, kept under HKEY_CURRENT_USER\Software\CSharpToCPlus (under Mono, in
/// files in the user's home). A value that is missing or cannot be read gives the default.
/// Values read once are kept in memory (the passes read settings for every line); SetString
/// updates both.
/// </summary>
internal static class ApplicationRegistryKey
{
  private const string KeyPath = @"Software\CSharpToCPlus";
  // A null entry records a value that is not stored.
  private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

  public static string GetString(string name, string defaultValue)
  {
    string value;
    lock (cache)
    {
      if (!cache.TryGetValue(name, out value))
      {
        value = Read(name);
        cache[name] = value;
      }
    }
    return value ?? defaultValue;
  }

  private static string Read(string name)
  {
    try
    {
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath, false))
      {
        return key?.GetValue(name)?.ToString();
      }
    }
    catch (Exception)
    {
      return null;
    }
  }

  public static void SetString(string name, string value)
  {
    lock (cache)
    {
      cache[name] = value ?? "";
    }
    try
    {
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
      {
        key?.SetValue(name, value ?? "", RegistryValueKind.String);
      }
    }
    catch (Exception)
    {
      // A registry that cannot be written keeps the new value for this run only.
    }
  }

  public static bool GetBool(string name, bool defaultValue)
  {
    string value = GetString(name, null);
    if (value == null)
    {
      return defaultValue;
    }
    if (bool.TryParse(value, out bool flag))
    {
      return flag;
    }
    if (int.TryParse(value, out int number))
    {
      return number != 0;
    }
    return defaultValue;
  }

  public static void SetBool(string name, bool value)
  {
    SetString(name, value.ToString());
  }
}

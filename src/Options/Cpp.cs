/*
 * C++ output settings, each read through ApplicationRegistryKey with a fallback passed beside its
 * key. Every boolean setting here passes true. UseSharedPtrFor combines the smart pointer setting
 * with a pointer suffix.
 */
using System;

namespace Options
{
  internal static class Cpp
  {
    public static StringKind StringType
    {
      get
      {
        string stored = ApplicationRegistryKey.GetString("string_type", StringKind.StdWString.ToString());
        // A stored name that does not parse as a StringKind falls back to StdWString, which is
        // also the value passed as the fallback.
        return Enum.TryParse(stored, out StringKind kind) ? kind : StringKind.StdWString;
      }
    }

    public static bool UseSmartPointers
    {
      get { return ApplicationRegistryKey.GetBool("use_smart_pointers", true); }
    }

    public static bool UseSharedPtrFor(string pointerSuffix)
    {
      // Holds only when smart pointers are on and the suffix contains "*"; for example "*" gives
      // true, while "&" or null gives false.
      return UseSmartPointers && pointerSuffix != null && pointerSuffix.IndexOf('*') > -1;
    }

    public static bool UseVectorsForArrays
    {
      get { return ApplicationRegistryKey.GetBool("use_vectors_for_arrays", true); }
    }

    public static bool SplitDefinitions
    {
      get { return ApplicationRegistryKey.GetBool("split_definitions", true); }
    }

    public static bool SeparateTemplates
    {
      get { return ApplicationRegistryKey.GetBool("separate_templates", true); }
    }

    public static bool UseConcepts
    {
      get { return ApplicationRegistryKey.GetBool("use_concepts", true); }
    }

    public static bool UseMutexLocks
    {
      get { return ApplicationRegistryKey.GetBool("use_mutex_locks", true); }
    }

    public static bool UseStdAny
    {
      get { return ApplicationRegistryKey.GetBool("use_std_any", true); }
    }

    public static bool ConvertMainArguments
    {
      get { return ApplicationRegistryKey.GetBool("convert_main_arguments", true); }
    }
  }
}

using System;

namespace Options
{
  /// <summary>
  /// Choices of the C++ that is written, kept through ApplicationRegistryKey.
  /// </summary>
  internal static class Cpp
  {
    /// <summary>
    /// The C++ type C# strings become; std::wstring by default.
    /// </summary>
    public static StringKind StringType
    {
      get
      {
        string stored = ApplicationRegistryKey.GetString("string_type", StringKind.StdWString.ToString());
        return Enum.TryParse(stored, out StringKind kind) ? kind : StringKind.StdWString;
      }
      set { ApplicationRegistryKey.SetString("string_type", value.ToString()); }
    }

    /// <summary>
    /// Class instances are held in std::shared_ptr (otherwise in raw pointers).
    /// </summary>
    public static bool UseSmartPointers
    {
      get { return ApplicationRegistryKey.GetBool("use_smart_pointers", true); }
      set { ApplicationRegistryKey.SetBool("use_smart_pointers", value); }
    }

    /// <summary>
    /// True when a variable whose type takes the pointer suffix (such as "*") is declared as a
    /// std::shared_ptr, which is so for pointer types while smart pointers are on.
    /// </summary>
    public static bool UseSharedPtrFor(string pointerSuffix)
    {
      return UseSmartPointers && pointerSuffix != null && pointerSuffix.IndexOf('*') > -1;
    }

    /// <summary>
    /// Arrays become std::vector (otherwise C++ arrays).
    /// </summary>
    public static bool UseVectorsForArrays
    {
      get { return ApplicationRegistryKey.GetBool("use_vectors_for_arrays", true); }
      set { ApplicationRegistryKey.SetBool("use_vectors_for_arrays", value); }
    }

    /// <summary>
    /// Method bodies go to the .cpp file, leaving declarations in the header.
    /// </summary>
    public static bool SplitDefinitions
    {
      get { return ApplicationRegistryKey.GetBool("split_definitions", true); }
      set { ApplicationRegistryKey.SetBool("split_definitions", value); }
    }

    /// <summary>
    /// Template types keep their method bodies in the header even when definitions are split.
    /// </summary>
    public static bool SeparateTemplates
    {
      get { return ApplicationRegistryKey.GetBool("separate_templates", true); }
      set { ApplicationRegistryKey.SetBool("separate_templates", value); }
    }

    /// <summary>
    /// Generic constraints become C++20 concepts (otherwise type_traits checks).
    /// </summary>
    public static bool UseConcepts
    {
      get { return ApplicationRegistryKey.GetBool("use_concepts", true); }
      set { ApplicationRegistryKey.SetBool("use_concepts", value); }
    }

    /// <summary>
    /// lock statements become a std::scoped_lock on a std::mutex member.
    /// </summary>
    public static bool UseMutexLocks
    {
      get { return ApplicationRegistryKey.GetBool("use_mutex_locks", true); }
      set { ApplicationRegistryKey.SetBool("use_mutex_locks", value); }
    }

    /// <summary>
    /// C# object becomes std::any.
    /// </summary>
    public static bool UseStdAny
    {
      get { return ApplicationRegistryKey.GetBool("use_std_any", true); }
      set { ApplicationRegistryKey.SetBool("use_std_any", value); }
    }

    /// <summary>
    /// Main(string[] args) takes a std::vector of std::wstring in C++.
    /// </summary>
    public static bool ConvertMainArguments
    {
      get { return ApplicationRegistryKey.GetBool("convert_main_arguments", true); }
      set { ApplicationRegistryKey.SetBool("convert_main_arguments", value); }
    }
  }
}

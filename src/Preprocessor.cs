/*
 * Makes each branch of an #if chain convert from the same starting point. On #if, clones of the
 * MainPass state and the current ClassContext are pushed. Each later non-empty branch restores
 * fresh clones of them, and #endif pops them. NewTempName numbers temporaries through the current
 * ClassContext.
 */
using System.Collections.Generic;

internal static class Preprocessor
{
  public static string IndentUnit
  {
    get
    {
      return IndentTracker.Unit;
    }
  }

  public static string NewTempName
  {
    get
    {
      int number = ClassContext.Current.NextTempNumber();
      // Number 1 gives "tempVar" and 3 gives "tempVar3".
      return number == 1 ? "tempVar" : "tempVar" + number;
    }
  }

  public static void Process(string line, List<string> lines, int index, Stack<MainPass> stateStack, ref MainPass state, Stack<ClassContext> contextStack)
  {
    switch (DirectiveTracker.Keyword(line))
    {
      case "if":
        stateStack.Push(state.Clone);
        contextStack.Push(ClassContext.Current.Clone());
        break;
      case "elif":
      case "else":
        // The next branch starts again from the state saved at its #if. The saved copy stays on
        // the stack for any further branch.
        if (stateStack.Count > 0 && contextStack.Count > 0 && !BranchIsInactive(lines, index))
        {
          state = stateStack.Peek().Clone;
          ClassContext.Current = contextStack.Peek().Clone();
        }
        break;
      case "endif":
        // The state after the last branch goes on.
        if (stateStack.Count > 0)
        {
          stateStack.Pop();
        }
        if (contextStack.Count > 0)
        {
          contextStack.Pop();
        }
        break;
    }
  }

  /// <summary>
  /// A branch is inactive when its first line that is not blank, a // comment or "ignore" is
  /// #endif. The previous branch's state then carries on. Running off the end counts as inactive,
  /// and null lines count as active.
  /// </summary>
  private static bool BranchIsInactive(List<string> lines, int index)
  {
    if (lines == null)
    {
      return false;
    }
    for (int i = index + 1; i < lines.Count; i++)
    {
      string text = lines[i].Trim();
      if (text.Length == 0 || text.StartsWith("//") || text == "ignore")
      {
        continue;
      }
      return text.StartsWith("#") && DirectiveTracker.Keyword(text) == "endif";
    }
    return true;
  }
}

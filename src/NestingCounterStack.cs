/*
 * Keeps a stack of nesting levels, each with its own counter; callers push on entering a scope,
 * adjust the top level's count, and pop on leaving.
 */
using System;
using System.Collections.Generic;

internal sealed class NestingCounterStack
{
    public void PushLevel()
    {
        _levels.Push(new Level());
    }

    public void PopLevel()
    {
        if (_levels.Count > 0)
        {
            _levels.Pop();
        }
    }

    public void IncrementCount()
    {
        if (_levels.Count > 0)
        {
            _levels.Peek().Count++;
        }
    }

    /// <summary>
    /// Returns false when there is no level, meaning nothing was changed.
    /// </summary>
    public bool DecrementCount()
    {
        if (_levels.Count > 0)
        {
            _levels.Peek().Count--;
            return true;
        }
        return false;
    }

    public bool HasLevels
    {
        get
        {
            return _levels.Count > 0;
        }
    }

    public int CurrentCount
    {
        get
        {
            if (_levels.Count <= 0)
            {
                // -1 stands for "no level".
                return -1;
            }
            return _levels.Peek().Count;
        }
    }

    private readonly Stack<Level> _levels = new Stack<Level>();

    /// <summary>
    /// A class, so that incrementing through Peek() changes the stored level itself.
    /// </summary>
    private sealed class Level
    {
        public int Count;
    }
}

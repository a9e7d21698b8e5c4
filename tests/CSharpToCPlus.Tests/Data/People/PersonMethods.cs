/*
 * Second half of partial Person: Rank overrides Base.Rank and also satisfies the generic Ranked
 * interface.
 */
using System;

namespace People
{
    public class Base
    {
        public virtual int Rank() { return 0; }
    }

    public interface Ranked<T>
    {
        int Rank();
    }

    partial class Person : Base
    {
        public int CompareTo(object other)
        {
            return age - ((Person)other).age;
        }

        public override int Rank()
        {
            return age * 2;
        }
    }
}

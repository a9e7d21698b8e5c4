/*
 * One half of a sample partial class; PersonMethods.cs adds a base class and methods.
 */
using System;
using System.Collections.Generic;

namespace People
{
    /// <summary>A person.</summary>
    public partial class Person : Ranked<Person>, IComparable
    {
        private string name;
        private int age;
        private List<string> tags = new List<string>();
    }
}

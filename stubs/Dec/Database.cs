// Small working replacement for the Dec library (not served on NuGet): named definitions ("decs")
// held in one database, listed and looked up by type, where a dec is found under its own type and
// each of its base types.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dec
{
    public class Dec
    {
        public string DecName { get; internal set; }

        /// <summary>Called on every dec once the database is complete.</summary>
        public virtual void PostLoad(Action<string> reporter) { }
    }

    public static class Database
    {
        internal static readonly List<Dec> All = new List<Dec>();

        public static T Create<T>(string decName) where T : Dec, new() => (T)Create(typeof(T), decName);

        public static Dec Create(Type type, string decName)
        {
            var dec = (Dec)Activator.CreateInstance(type);
            dec.DecName = decName;
            All.Add(dec);
            return dec;
        }
    }

    public static class Database<T> where T : Dec
    {
        public static T[] List => Database.All.OfType<T>().ToArray();

        public static T Get(string decName) => Database.All.OfType<T>().FirstOrDefault(d => d.DecName == decName);
    }
}

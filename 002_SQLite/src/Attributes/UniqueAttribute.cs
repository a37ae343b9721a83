using System;
namespace SQLite.Attributes
{
    /// <summary>
    /// Marks a property as unique in the SQLite table schema.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class UniqueAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the UniqueAttribute class.
        /// </summary>
        public UniqueAttribute() { }
    }
}

using System;
namespace SQLite.Attributes
{
	/// <summary>
	/// Marks a property as not material to the data of the SQLite table.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class NotMappedAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the NotMappedAttribute class.
        /// </summary>
        public NotMappedAttribute() { }
    }
}

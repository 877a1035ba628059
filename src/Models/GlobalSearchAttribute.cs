using System;

namespace FENREVIA.Framework.Backend.Models
{
	/// <summary>
	/// Puts a model in the global search, with the names of the columns searched for the term.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	public class GlobalSearchAttribute : Attribute
	{
		public string[] Columns { get; }

		public GlobalSearchAttribute(params string[] columns)
		{
			Columns = columns;
		}
	}
}

/*
 * Attribute that carries one settable Name string given through its constructor.
 */
using System;

namespace FENREVIA.Framework.Backend.RequestHandlers.Attributes
{
	public class RequestHandlerNameAttribute : Attribute
	{
		public string Name { get; set; }

		public RequestHandlerNameAttribute(string name)
		{
			Name = name;
		}
	}
}

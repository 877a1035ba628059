/*
 * Memberless marker attribute, allowed once per field or property, with Inherited set.
 */
using System;

namespace FENREVIA.Framework.Backend.RequestHandlers.Attributes
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
	public class SensitiveDataAttribute : Attribute
	{
	}
}

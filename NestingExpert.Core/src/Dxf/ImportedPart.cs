/*
 * Holds one imported part with its hole loops, warning messages and an error text.
 */
using System.Collections.Generic;
using NestingExpert.Core.Contract;
namespace NestingExpert.Core.Dxf {
	public sealed class ImportedPart
	{
		public NestPart Part;
		public List<List<Point2>> Holes = new List<List<Point2>>();
		public List<string> Warnings = new List<string>();
		public string Error;
	}
}

/*
 * Marks an assembly with a bootstrapper file name, stored in the inherited FileName member.
 */
using System;

namespace QuareFen.SelfExtractingArchive {
	/// <summary>
	/// Only allowed on assemblies, and at most once per assembly.
	/// </summary>
	[AttributeUsage (AttributeTargets.Assembly, Inherited = false, AllowMultiple = false)]
	internal sealed class BootstrapperFileNameAttribute : FileNameAttribute {
		public BootstrapperFileNameAttribute (string fileName)
		{
			FileName = fileName;
		}
	}
}

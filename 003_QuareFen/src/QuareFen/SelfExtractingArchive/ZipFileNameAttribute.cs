/*
 * Marks an assembly with a zip file name, stored in the inherited FileName member.
 */
using System;

namespace QuareFen.SelfExtractingArchive {
	/// <summary>
	/// Since AllowMultiple is false, an assembly can carry only one zip file name.
	/// </summary>
	[AttributeUsage (AttributeTargets.Assembly, Inherited = false, AllowMultiple = false)]
	internal sealed class ZipFileNameAttribute : FileNameAttribute {
		public ZipFileNameAttribute (string fileName)
		{
			FileName = fileName;
		}		
	}
}

using System;
using System.Collections.Generic;

namespace Common.IO
{
	/// <summary>
	/// Wrapper class for holding a zipped file. 
	/// When a zip file is created in an executable and needs to be passed to another executable
	/// this class is used to store it.
	/// </summary>
	[Serializable]
	public class ZippedFileHolder
	{
		/// <summary>
		/// The name of the file to be transported
		/// </summary>
		private string lFileName;
		/// <summary>
		/// Access property for the name of the file.
		/// </summary>
		public string OriginalFileName
		{
			get { return lFileName; }
			set { lFileName = value; }
		}
		/// <summary>
		/// A list of the processed files inside the zip file that need to be saved to some directory.
		/// </summary>
		private List<string> compressedFiles = new List<string>();
		private string processedFilesDir;
		/// <summary>
		/// The directory the processed files are meant to be saved to; it is null until set.
		/// </summary>
		public string DirectoryOfProcessedFile
		{
			get { return processedFilesDir; }
			set { processedFilesDir = value; }
		}
		/// <summary>
		/// Add a processed file to our holder.
		/// </summary>
		/// <param name="pFileLocation">The path.</param>
		public void AddProccesedFileToList(string pFileLocation)
		{
			// Paths are stored in the order added; duplicates and nulls are accepted without
			// checks.
			compressedFiles.Add(pFileLocation);
		}

		/// <summary>
		/// Returns the live list itself, not a copy, so any change a caller makes shows up in this
		/// holder.
		/// </summary>
		public List<string> GetProccesedFileList()
		{
			return compressedFiles;
		}
	}
}

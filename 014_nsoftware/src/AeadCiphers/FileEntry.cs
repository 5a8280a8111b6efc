// A file or directory name.
namespace AeadCiphers
{
	partial class FileEntry
	{
		/// <summary>
		/// Starts as an empty string, so GetName never returns null unless SetName is given null.
		/// </summary>
		private string name = "";

		private bool isDirectory = false;

		public FileEntry()
		{
		}

		public FileEntry(string name, bool isDirectory)
		{
			this.name = name;
			this.isDirectory = isDirectory;
		}

		public string GetName()
		{
			return name;
		}
		public void SetName(string value)
		{
			name = value;
		}
		public bool GetIsDirectory()
		{
			return isDirectory;
		}
		public void SetIsDirectory(bool value)
		{
			isDirectory = value;
		}
		/// <summary>
		/// Returns a new FileEntry with the same name and directory flag, typed as object, so
		/// callers must cast the result.
		/// </summary>
		public object Clone()
		{
			return new FileEntry(this.name, this.isDirectory);
		}
	}
}

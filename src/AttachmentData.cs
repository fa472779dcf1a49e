namespace IntegRedmineProject {
	class AttachmentData {
		internal string FileName;
		internal string Description;
		internal string TempPath;
		internal string ContentType;
		/// <summary>
		/// When true, WriteAttachment overwrites a same-named attachment instead of adding
		/// another.
		/// </summary>
		internal bool replaceExisting;
	}
}

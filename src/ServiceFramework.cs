namespace ServiceFramework.Services
{
	/// <summary>
	/// A service that prints to a PDF printer and merges PDF files.
	/// </summary>
	public interface IPdfService
	{
		bool IsReady { get; }
		string PrinterName { get; }
		int PrintJobCount { get; }
		string ErrorDescription { get; }
		bool ShowOptionsDialog { get; set; }
		Options Options { get; set; }
		void EnterCriticalSection();
		void LeaveCriticalSection();
		void ResetEvent();
		void WaitForReady();
		void PdfConcat(string[] files, string filename, bool del);
		void PdfCombine(string[] files, string filename, bool del);
	}

	/// <summary>
	/// The PDF printer's autosave options. A new object carries no value, so setting it keeps every
	/// option of the printer that was not set here.
	/// </summary>
	public class Options
	{
		public string Directory { get; set; }
		public string Filename { get; set; }
		public OutputFormat Format { get; set; } = OutputFormat.Unknown;
		public Tristate UseAutosave { get; set; }
		public Tristate UseAutosaveDirectory { get; set; }
		public Tristate StartStandardProgram { get; set; }
	}

	public enum Tristate
	{
		Unknown,
		False,
		True
	}

	public enum OutputFormat
	{
		Unknown = -1,
		Pdf = 0
	}

	public enum LogLevel
	{
		Warn,
		Error
	}
}

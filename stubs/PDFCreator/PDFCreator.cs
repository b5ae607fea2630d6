// Stand-in for the COM interface of the PDFCreator printer, a Windows program these machines lack.
// One printer serves the whole process; a print job (cPrintFile) copies the pages of a PDF file
// into the autosave file with PDFsharp. It has no window, no spooler and no other output format.
using System;
using System.IO;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PDFCreator
{
	public class clsPDFCreatorOptions
	{
		public string AutosaveDirectory;
		public string AutosaveFilename;
		public int AutosaveFormat;
		public int UseAutosave;
		public int UseAutosaveDirectory;
		public int AutosaveStartStandardProgram;

		internal clsPDFCreatorOptions Copy()
		{
			return (clsPDFCreatorOptions)MemberwiseClone();
		}
	}

	public class clsPDFCreatorError
	{
		public int Number;
		public string Description;
	}

	public class clsPDFCreator
	{
		// The printer's state, shared by every instance; the instance that called cStart raises the events.
		private static clsPDFCreatorOptions _options = new clsPDFCreatorOptions();
		private static clsPDFCreatorError _error = new clsPDFCreatorError();
		private static string _outputFilename;
		private static int _printJobs;
		private static bool _optionsDialog;
		private static clsPDFCreator _started;

		public event Action eReady;
		public event Action eError;

		public bool cStart(string parameters, bool forceInitialize)
		{
			_started = this;
			return true;
		}

		public clsPDFCreatorOptions cOptions
		{
			get { return _options.Copy(); }
			set { _options = value.Copy(); }
		}

		public void cSaveOptions(clsPDFCreatorOptions options, string filename)
		{
			_options = options.Copy();
			_error = new clsPDFCreatorError();
		}

		public clsPDFCreatorError cError
		{
			get { return _error; }
		}

		public string cOutputFilename
		{
			get { return _outputFilename; }
		}

		public int cCountOfPrintjobs
		{
			get { return _printJobs; }
		}

		public bool cIsOptionsDialogDisplayed
		{
			get { return _optionsDialog; }
		}

		public void cShowOptionsDialog(bool value)
		{
			_optionsDialog = value;
		}

		public void cPrintFile(string filename)
		{
			Interlocked.Increment(ref _printJobs);
			ThreadPool.QueueUserWorkItem(delegate { Print(filename); });
		}

		private static void Print(string filename)
		{
			clsPDFCreatorOptions opt = _options.Copy();
			clsPDFCreator started = _started;
			bool ready;
			try
			{
				if (opt.UseAutosave == 0)
					throw new InvalidOperationException("Autosave is off; the printer would ask for a file name.");
				string directory = opt.UseAutosaveDirectory != 0 ? opt.AutosaveDirectory : Directory.GetCurrentDirectory();
				string output = Path.Combine(directory, opt.AutosaveFilename + ".pdf");
				Directory.CreateDirectory(directory);
				PdfDocument source = PdfReader.Open(filename, PdfDocumentOpenMode.Import);
				PdfDocument doc = new PdfDocument();
				foreach (PdfPage page in source.Pages)
					doc.AddPage(page);
				doc.Save(output);
				_outputFilename = output;
				ready = true;
			}
			catch (Exception ex)
			{
				_error = new clsPDFCreatorError { Number = 1, Description = ex.Message };
				ready = false;
			}
			Interlocked.Decrement(ref _printJobs);
			Action done = started == null ? null : ready ? started.eReady : started.eError;
			if (done != null)
				done();
		}
	}
}

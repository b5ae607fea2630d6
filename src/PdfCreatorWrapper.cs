/*
 * Wraps a PDFCreator ActiveX object behind IPdfService, exposing its autosave options, error text,
 * print-job count and options-dialog flag, and adds PDFsharp helpers that merge PDF files. A mutex
 * and an event coordinate a print run: EnterCriticalSection, then ResetEvent, which waits for an
 * empty queue and clears the event, then WaitForReady, which blocks until OnReady or OnError sets
 * the event, drains the queue again and turns autosave off, then LeaveCriticalSection. Most
 * accessors check for a null creator and return defaults or do nothing. They log exceptions
 * instead of throwing.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing.Layout;
using PdfSharp.Drawing;
using ServiceFramework.Services;

namespace TelvoNia
{
	public partial class PdfCreatorWrapper : IPdfService, IDisposable
	{
		#region Kapselung des PDFCreators

		// ActiveX Control des PDFCreators
		private PDFCreator.clsPDFCreator   _creator     = null;
		/// <summary>
		/// Last error captured by OnError; while null, ErrorDescription reports either "&lt;not
		/// initialized&gt;" or "&lt;no error&gt;" depending on whether a creator exists.
		/// </summary>
		private PDFCreator.clsPDFCreatorError _error    = null;
        /// <summary>
        /// Set by OnReady and OnError, cleared by ResetEvent, and waited on by WaitForReady and
        /// Dispose.
        /// </summary>
        private EventWaitHandle _waitHandle;
        /// <summary>
        /// Guards a whole export sequence through EnterCriticalSection and LeaveCriticalSection.
        /// </summary>
        private Mutex _exportPdfMutex;

        public PdfCreatorWrapper()
		{
			Init();
		}

		/// <summary>
		/// Other members test the same null condition and skip their work when it is false.
		/// </summary>
		public bool IsReady
		{
			get { return (_creator != null); }
		}

		public string PrinterName
		{
			get { return "PDFCreator"; }
		}

		public int PrintJobCount
		{
			// Reads the creator without a null check; WaitPrintQueueEmpty polls this value.
			get { return _creator.cCountOfPrintjobs; }
		}

		public string ErrorDescription
		{
			get
			{
				// A captured error takes precedence; without one, the text only distinguishes a
				// missing creator from a healthy one.
				if (_error == null)
				{
					if (_creator == null)
						return "<not initialized>";
					return "<no error>";
				}
				return _error.Description;
			}
		}

		public bool ShowOptionsDialog
		{
			get
			{
				bool res = false;
				// The if controls the whole try/catch, so with no creator the result stays false
				// and nothing is logged.
				if (_creator != null)
				try
				{
					res = _creator.cIsOptionsDialogDisplayed;
				}
				catch (Exception ex)
				{
					TelvoNiaServiceRegistrator.Log(LogLevel.Error, this, "ShowOptionsDialog.Get", "Unable to access PdfCreator! " + ex);
				}
				return res;
			}
			set
			{
				if (_creator != null)
				try
				{
					_creator.cShowOptionsDialog(value);
				}
				catch (Exception ex)
				{
					TelvoNiaServiceRegistrator.Log(LogLevel.Error,this, "ShowOptionsDialog.Set", "Unable to access PdfCreator! " + ex);
				}
			}
		}

		/// <summary>
		/// Gets an Options object representing the current settings of the PDF Printer, or sets the PDF Printer's
		/// options with the information from an options object.
		/// </summary>
		public Options Options
		{
			get
			{
				// Stays null when there is no creator or reading the options throws, so callers
				// must handle a null result.
				Options res = null;
				if (_creator != null)
				try
				{
					PDFCreator.clsPDFCreatorOptions opt = _creator.cOptions;
					res = new Options();
					res.Directory = opt.AutosaveDirectory;
					res.Filename = opt.AutosaveFilename;
					// ToTristate maps 0 to False and any other value to True, so a read Options
					// never holds Unknown for the three flags.
					res.Format = (OutputFormat)opt.AutosaveFormat;
					res.UseAutosave = ToTristate(opt.UseAutosave);
					res.UseAutosaveDirectory = ToTristate(opt.UseAutosaveDirectory);
					res.StartStandardProgram = ToTristate(opt.AutosaveStartStandardProgram);
				}
				catch (Exception ex)
				{
					TelvoNiaServiceRegistrator.Log(LogLevel.Error,this, "Options.Get", "Unable to access PdfCreator! " + ex);
				}
				return res;
			}
			set
			{
				if (_creator != null)
				try
				{
					PDFCreator.clsPDFCreatorOptions opt = _creator.cOptions;
					// Only non-empty strings, a known format and non-Unknown flags overwrite
					// settings; for example, an Options with only UseAutosave = False changes just
					// that flag. A null value switches autosave off, which WaitForReady relies on.
					if (value != null)
					{
						if (!string.IsNullOrEmpty(value.Directory))
							opt.AutosaveDirectory = value.Directory;
						if (!string.IsNullOrEmpty(value.Filename))
							opt.AutosaveFilename = value.Filename;
						if (value.Format != OutputFormat.Unknown)
							opt.AutosaveFormat = (int)value.Format;

						if (NotUnknown(value.UseAutosaveDirectory))
							opt.UseAutosaveDirectory = ToBool(value.UseAutosaveDirectory);
						if (NotUnknown(value.UseAutosave))
							opt.UseAutosave = ToBool(value.UseAutosave);
						if (NotUnknown(value.StartStandardProgram))
							opt.AutosaveStartStandardProgram = ToBool(value.StartStandardProgram);
					}
					else
						opt.UseAutosave = 0;

					// The options are assigned back and then persisted; afterwards a nonzero
					// creator error number is logged as a warning rather than thrown.
					_creator.cOptions = opt;
					_creator.cSaveOptions(opt, "");

					PDFCreator.clsPDFCreatorError error = _creator.cError;
					if (error.Number != 0)
					{
						TelvoNiaServiceRegistrator.Log(LogLevel.Warn, this, "Options.Set", "Error: #" + error.Number + " '" + error.Description + "'");
					}
				}
				catch (Exception ex)
				{
					TelvoNiaServiceRegistrator.Log(LogLevel.Error,this, "Options.Set", "Unable to access PdfCreator" + ex);
				}
			}
		}

		/// <summary>
		/// These helpers translate between the creator's 0/1 integer flags and Tristate, where
		/// Unknown means "leave unchanged".
		/// </summary>
		private static Tristate ToTristate(int val)
		{
			return val == 0 ? Tristate.False : Tristate.True;
		}
		private static int ToBool(Tristate val)
		{
			return val == Tristate.True ? 1 : 0;
		}
		private static bool NotUnknown(Tristate val)
		{
			return val != Tristate.Unknown;
		}

		/// <summary>
		/// Hides the options dialog, then blocks until the wait handle is signalled, so disposing
		/// during a job waits for OnReady or OnError; without a signal this wait does not return.
		/// </summary>
		public void Dispose()
		{
			if (_creator != null)
			{
				ShowOptionsDialog = false;
				_waitHandle.WaitOne();
				_creator = null;
			}
            if (_waitHandle != null)
            {
                _waitHandle.Dispose();
                _waitHandle = null;
            }
            if (_exportPdfMutex != null)
            {
                _exportPdfMutex.Dispose();
                _exportPdfMutex = null;
            }
			_error = null;
		}

        /// <summary>
        /// A failed wait is only logged, so the caller carries on without holding the mutex.
        /// </summary>
        public void EnterCriticalSection()
        {
            try
            {
                _exportPdfMutex.WaitOne();
            }
            catch (Exception ex)
            {
                TelvoNiaServiceRegistrator.Log(LogLevel.Error, this, "EnterCriticalSection", "Error during WaitOne()" + ex);
            }
        }
        /// <summary>
        /// ReleaseMutex throws when the calling thread does not own the mutex; that case is only
        /// logged.
        /// </summary>
        public void LeaveCriticalSection()
        {
            try
            {
                _exportPdfMutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                TelvoNiaServiceRegistrator.Log(LogLevel.Error, this, "LeaveCriticalSection", "Error during ReleaseMutex()" + ex);
            }
        }

        /// <summary>
        /// Wakes any thread blocked in WaitForReady or Dispose.
        /// </summary>
        private void OnReady()
        {
            _waitHandle.Set();
        }

		/// <summary>
		/// The error is stored before signalling, so a woken waiter already sees it through
		/// ErrorDescription.
		/// </summary>
		private void OnError()
		{
			_error = _creator.cError;
            TelvoNiaServiceRegistrator.Log(LogLevel.Error, this, "OnError", "Error during creation of File \"" + _creator.cOutputFilename + "\": " + ErrorDescription);
			_waitHandle.Set();
		}

        #endregion
        #region Thread-safe PDF creation
        /// <summary>
        /// Polls every 2.5 seconds with no timeout until the creator reports zero jobs.
        /// </summary>
        private void WaitPrintQueueEmpty()
        {
            if (this.PrintJobCount > 0)
            {
                while (this.PrintJobCount > 0)
                {
                    Thread.Sleep(2500);
                }
            }
        }

        /// <summary>
        /// Draining the queue before clearing the event means the next WaitForReady waits for a
        /// signal raised after this call.
        /// </summary>
        public void ResetEvent()
        {
            WaitPrintQueueEmpty();
            _waitHandle.Reset();
        }

        /// <summary>
        /// After the signal, waits until the queue is empty, then assigns null options, which the
        /// Options setter turns into disabling autosave.
        /// </summary>
        public void WaitForReady()
        {
            _waitHandle.WaitOne();
            WaitPrintQueueEmpty();
            Options = null;
        }
        #endregion
        #region AddOn
        /// <summary>
        /// Appends every page of each existing file with a .pdf extension, case-insensitive, in
        /// array order, skipping others silently. A file that fails to open or a failed save clears
        /// del, so no source is deleted; pages added before a failure stay in the output.
        /// </summary>
        public void PdfConcat(string[] files, string filename, bool del)
        {
            PdfDocument doc = new PdfDocument();
            foreach (string file in files)
            {
                if (File.Exists(file))
                {
                    if (System.IO.Path.GetExtension(file).ToLower() == ".pdf")
                    {
                        try
                        {
                            // Import mode is what PDFsharp requires for pages to be added to
                            // another document.
                            PdfDocument content = PdfReader.Open(file, PdfDocumentOpenMode.Import);
                            int numberOfPages = content.PageCount;
                            // Now copy each page
                            for (int idx = 0; idx < numberOfPages; idx++)
                            {
                                PdfPage page = content.Pages[idx];
                                doc.AddPage(page);
                            }
                        }
                        catch
                        {
                            del = false;
                        }
                    }
                }
            }
            try
            {
                // Creates the target folder first so saving into a new directory works.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filename)));
                doc.Save(filename);
            }
            catch (Exception ee)
            {
                System.Console.WriteLine(ee.Message);
                del = false;
            }
            // Deletion covers only existing .pdf entries; individual delete failures are ignored.
            if (del)
                foreach (string file in files)
                {
                    if (File.Exists(file))
                        if (System.IO.Path.GetExtension(file).ToLower() == ".pdf")
                            try
                            {
                                File.Delete(file);
                            }
                            catch { }

                }
        }
        /// <summary>
        /// Uses only files[0] and files[1], so the array needs at least two entries; open failures
        /// here are not caught. For each index up to the larger page count two output pages are
        /// added, first file then second, and a shorter input leaves its page blank: inputs of 3
        /// and 1 pages give 6 pages, with pages 4 and 6 empty.
        /// </summary>
        public void PdfCombine(string[] files, string filename, bool del)
        {
            PdfDocument content1 = PdfReader.Open(files[0], PdfDocumentOpenMode.Import);
            PdfDocument content2 = PdfReader.Open(files[1], PdfDocumentOpenMode.Import);
            PdfDocument doc = new PdfDocument();
            doc.PageLayout = PdfPageLayout.TwoPageLeft;
            XFont font = new XFont("Verdana", 10.0, XFontStyleEx.Bold);
            XStringFormat format = new XStringFormat();
            format.Alignment = XStringAlignment.Center;
            format.LineAlignment = XLineAlignment.Far;
            PdfPage page;
            XGraphics gfx;

            XPdfForm form1 = XPdfForm.FromFile(files[0]);
            XPdfForm form2 = XPdfForm.FromFile(files[1]);
            int max = Math.Max(form1.PageCount, form2.PageCount);
            for (int idx = 0; idx < max; idx++)
            {
                page = doc.AddPage();
                PdfPage page2 = doc.AddPage();
                if (form1.PageCount > idx)
                {
                    gfx = XGraphics.FromPdfPage(page);
                    // PageNumber is 1-based, hence idx + 1.
                    form1.PageNumber = idx + 1;
                    gfx.DrawImage(form1, new XRect(0, 0, form1.PointWidth, form1.PointHeight));

                    XRect box = page.MediaBox.ToXRect();
                    // Shrinks the box by 10 points at top and bottom, so the bottom-centred red
                    // label (path • page number) sits 10 points above the page edge.
                    box.Inflate(0, -10);
                    gfx.DrawString(String.Format("{0} • {1}", files[0], idx + 1),
                      font, XBrushes.Red, box, format);
                }
                if (form2.PageCount > idx)
                {
                    gfx = XGraphics.FromPdfPage(page2);
                    form2.PageNumber = idx + 1;
                    gfx.DrawImage(form2, new XRect(0, 0, form2.PointWidth, form2.PointHeight));
                    XRect box = page2.MediaBox.ToXRect();
                    box.Inflate(0, -10);
                    gfx.DrawString(String.Format("{0} • {1}", files[1], idx + 1),
                       font, XBrushes.Red, box, format);
                }
            }

            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filename)));
                doc.Save(filename);
            }
            catch (Exception ee)
            {
                System.Console.WriteLine(ee.Message);
                del = false;
            }
            // Both inputs are deleted regardless of extension unless saving failed; delete errors
            // are ignored.
            if (del)
                foreach (string file in new string[] { files[0], files[1] })
                    try
                    {
                        File.Delete(file);
                    }
                    catch { }
        }

    }
    #endregion
}

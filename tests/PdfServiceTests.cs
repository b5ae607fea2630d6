/*
 * Tests the PDF service against the process-wide printer, each test in a fresh temporary folder
 * that is also the current directory. Printing tests set autosave options, reset the event, queue
 * a job and wait for its event. Other tests check option merging, the critical section, Dispose
 * waiting for a pending job, and the page counts that concat and combine produce.
 */
using System;
using System.IO;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using ServiceFramework.Services;
using Xunit;

namespace TelvoNia.Tests
{
	// One class, so that the tests, which share the one stand-in printer, do not run in parallel.
	public class PdfServiceTests : IDisposable
	{
		private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly string _cwd = Environment.CurrentDirectory;

		public PdfServiceTests()
		{
			Directory.CreateDirectory(_dir);
			// Output names without a folder land here.
			Environment.CurrentDirectory = _dir;
		}

		/// <summary>
		/// The current directory is restored first, so the process no longer points into the folder
		/// that is deleted next.
		/// </summary>
		public void Dispose()
		{
			Environment.CurrentDirectory = _cwd;
			Directory.Delete(_dir, true);
		}

		private string MakePdf(string name, int pages)
		{
			PdfDocument doc = new PdfDocument();
			for (int idx = 0; idx < pages; idx++)
				doc.AddPage();
			string path = Path.Combine(_dir, name);
			doc.Save(path);
			return path;
		}

		private string MakeText(string name)
		{
			string path = Path.Combine(_dir, name);
			File.WriteAllText(path, "no PDF");
			return path;
		}

		private static int PageCount(string path)
		{
			return PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount;
		}

		private Options AutosaveOptions()
		{
			Options options = new Options();
			options.Directory = _dir;
			options.Filename = "printed";
			options.Format = OutputFormat.Pdf;
			options.UseAutosave = Tristate.True;
			options.UseAutosaveDirectory = Tristate.True;
			return options;
		}

		/// <summary>
		/// The job goes through a new printer object, but the printer's state is static, so the
		/// ready or error event fires on the creator the wrapper started.
		/// </summary>
		private void StartPrint(IPdfService pdf, string file)
		{
			pdf.Options = AutosaveOptions();
			pdf.ResetEvent();
			new PDFCreator.clsPDFCreator().cPrintFile(file);
		}

		/// <summary>
		/// A 3-page source must give a 3-page printed.pdf, and the service must switch autosave off
		/// once the job is done.
		/// </summary>
		[Fact]
		public void PrintJobIsSavedAndSwitchesAutosaveOff()
		{
			IPdfService pdf = new PdfCreatorWrapper();
			pdf.EnterCriticalSection();
			StartPrint(pdf, MakePdf("source.pdf", 3));
			pdf.WaitForReady();
			pdf.LeaveCriticalSection();

			Assert.Equal(3, PageCount(Path.Combine(_dir, "printed.pdf")));
			Assert.Equal("<no error>", pdf.ErrorDescription);
			Assert.Equal(Tristate.False, pdf.Options.UseAutosave);
		}

		/// <summary>
		/// A text file fails to open as a PDF, so the error event, not the ready event, must
		/// release WaitForReady, and printed.pdf is never written.
		/// </summary>
		[Fact]
		public void FailedPrintJobWakesTheWaiterAndKeepsTheError()
		{
			IPdfService pdf = new PdfCreatorWrapper();
			StartPrint(pdf, MakeText("broken.pdf"));
			pdf.WaitForReady();

			Assert.NotNull(pdf.ErrorDescription);
			Assert.NotEqual("<no error>", pdf.ErrorDescription);
			Assert.False(File.Exists(Path.Combine(_dir, "printed.pdf")));
		}

		/// <summary>
		/// A new Options carries no values, so the second assignment changes only the file name and
		/// keeps directory, format and flags from the first.
		/// </summary>
		[Fact]
		public void OptionsKeepWhatTheCallerLeavesUnset()
		{
			IPdfService pdf = new PdfCreatorWrapper();
			Options full = AutosaveOptions();
			full.StartStandardProgram = Tristate.False;
			pdf.Options = full;
			Options filename = new Options();
			filename.Filename = "second";
			pdf.Options = filename;

			Options res = pdf.Options;
			Assert.Equal(_dir, res.Directory);
			Assert.Equal("second", res.Filename);
			Assert.Equal(OutputFormat.Pdf, res.Format);
			Assert.Equal(Tristate.True, res.UseAutosave);
			Assert.Equal(Tristate.True, res.UseAutosaveDirectory);
			Assert.Equal(Tristate.False, res.StartStandardProgram);

			// Null switches autosave off but keeps the directory flag and the file name.
			pdf.Options = null;
			res = pdf.Options;
			Assert.Equal(Tristate.False, res.UseAutosave);
			Assert.Equal(Tristate.True, res.UseAutosaveDirectory);
			Assert.Equal("second", res.Filename);

			pdf.ShowOptionsDialog = true;
			Assert.True(pdf.ShowOptionsDialog);
			pdf.ShowOptionsDialog = false;
			Assert.False(pdf.ShowOptionsDialog);
		}

		[Fact]
		public void CriticalSectionMakesOtherThreadsWait()
		{
			IPdfService pdf = new PdfCreatorWrapper();
			bool entered = false;
			pdf.EnterCriticalSection();
			Thread other = new Thread(delegate ()
			{
				pdf.EnterCriticalSection();
				entered = true;
				pdf.LeaveCriticalSection();
			});
			other.Start();
			// While this thread holds the section, the other thread must still be blocked after
			// 300 ms; after leaving, it must get in within 5 s.
			Assert.False(other.Join(300));
			Assert.False(entered);
			pdf.LeaveCriticalSection();
			Assert.True(other.Join(5000));
			Assert.True(entered);
		}

		/// <summary>
		/// Dispose must not return before the queued 2-page job is saved, and afterwards the
		/// service reports not ready.
		/// </summary>
		[Fact]
		public void DisposeWaitsForThePendingJob()
		{
			PdfCreatorWrapper pdf = new PdfCreatorWrapper();
			StartPrint(pdf, MakePdf("source.pdf", 2));
			pdf.Dispose();

			Assert.False(pdf.IsReady);
			Assert.Equal(2, PageCount(Path.Combine(_dir, "printed.pdf")));
		}

		[Fact]
		public void PdfConcatSkipsOtherFilesAndDeletesOnlyWhenAllWereRead()
		{
			IPdfService pdf = new PdfCreatorWrapper();
			string one = MakePdf("one.pdf", 1);
			string two = MakePdf("two.pdf", 2);
			string text = MakeText("notes.txt");
			string output = Path.Combine(_dir, "out", "concat.pdf");
			// The missing file and the text file are skipped, giving 1 + 2 = 3 pages; both PDFs
			// are deleted, the text file is kept, and the absent out folder is created.
			pdf.PdfConcat(new string[] { one, Path.Combine(_dir, "missing.pdf"), two, text }, output, true);

			Assert.Equal(3, PageCount(output));
			Assert.False(File.Exists(one));
			Assert.False(File.Exists(two));
			Assert.True(File.Exists(text));

			one = MakePdf("one.pdf", 1);
			string broken = MakeText("broken.pdf");
			output = Path.Combine(_dir, "broken", "concat.pdf");
			// A PDF-named file that cannot be read still leaves a 1-page output, but then no input
			// is deleted.
			pdf.PdfConcat(new string[] { one, broken }, output, true);

			Assert.Equal(1, PageCount(output));
			Assert.True(File.Exists(one));
			Assert.True(File.Exists(broken));

			// A name without a folder is saved in the current directory, here the test folder.
			pdf.PdfConcat(new string[] { one }, "concat.pdf", true);

			Assert.Equal(1, PageCount(Path.Combine(_dir, "concat.pdf")));
			Assert.False(File.Exists(one));
		}

		[Fact]
		public void PdfCombinePairsThePagesSideBySide()
		{
			IPdfService pdf = new PdfCreatorWrapper();
			string output = Path.Combine(_dir, "combined.pdf");
			pdf.PdfCombine(new string[] { MakePdf("three.pdf", 3), MakePdf("five.pdf", 5) }, output, false);

			// The expected count is twice the longer input: 3 and 5 pages give 2 × 5 = 10.
			Assert.Equal(10, PageCount(output));

			// One page and two pages give 2 × 2 = 4 pages.
			pdf.PdfCombine(new string[] { MakePdf("one.pdf", 1), MakePdf("two.pdf", 2) }, "pair.pdf", false);

			Assert.Equal(4, PageCount(Path.Combine(_dir, "pair.pdf")));
		}
	}
}

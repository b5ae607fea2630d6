/*
 * Prints the first PDF into OUTDIR/printed.pdf through the PDF printer, then merges both inputs
 * into concat.pdf and combined.pdf and writes the three paths. The job runs inside the service's
 * critical section, with autosave options set so the printer saves without asking.
 */
using System;
using System.IO;
using ServiceFramework.Services;
using TelvoNia;

namespace PdfExample
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("usage: PdfExample.exe FIRST.pdf SECOND.pdf OUTDIR");
				return;
			}
			string outdir = Path.GetFullPath(args[2]);
			IPdfService pdf = new PdfCreatorWrapper();
			Console.WriteLine("{0} ready: {1}", pdf.PrinterName, pdf.IsReady);

			pdf.EnterCriticalSection();
			Options options = new Options();
			options.Directory = outdir;
			options.Filename = "printed";
			options.Format = OutputFormat.Pdf;
			options.UseAutosave = Tristate.True;
			options.UseAutosaveDirectory = Tristate.True;
			pdf.Options = options;
			// Reset before the job is queued, so WaitForReady blocks until this job raises its
			// ready or error event instead of returning at once.
			pdf.ResetEvent();
			new PDFCreator.clsPDFCreator().cPrintFile(args[0]);
			pdf.WaitForReady();
			pdf.LeaveCriticalSection();
			Console.WriteLine("print: {0}", pdf.ErrorDescription);

			string concat = Path.Combine(outdir, "concat.pdf");
			string combined = Path.Combine(outdir, "combined.pdf");
			pdf.PdfConcat(new string[] { args[0], args[1] }, concat, false);
			pdf.PdfCombine(new string[] { args[0], args[1] }, combined, false);
			Console.WriteLine(Path.Combine(outdir, "printed.pdf"));
			Console.WriteLine(concat);
			Console.WriteLine(combined);
			((IDisposable)pdf).Dispose();
		}
	}
}

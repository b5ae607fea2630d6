/*
 * Sets up the wrapper's wait handle, mutex and font fallback, then starts the printer and hooks
 * its ready and error events.
 */
using System;
using System.Threading;
using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;
using ServiceFramework.Services;

namespace TelvoNia
{
	public partial class PdfCreatorWrapper
	{
		private void Init()
		{
			// Starts signalled, so that waiting returns at once while no job was started.
			_waitHandle = new EventWaitHandle(true, EventResetMode.ManualReset);
			_exportPdfMutex = new Mutex();
			if (GlobalFontSettings.FallbackFontResolver == null)
				GlobalFontSettings.FallbackFontResolver = new FailsafeFontResolver();
			try
			{
				PDFCreator.clsPDFCreator creator = new PDFCreator.clsPDFCreator();
				creator.eReady += OnReady;
				creator.eError += OnError;
				// The creator is kept only if cStart returns true; on false or an exception
				// _creator stays unset, and an exception is only logged.
				if (creator.cStart("", false))
					_creator = creator;
			}
			catch (Exception ex)
			{
				TelvoNiaServiceRegistrator.Log(LogLevel.Error, this, "Init", "Unable to start PdfCreator! " + ex);
			}
		}
	}
}

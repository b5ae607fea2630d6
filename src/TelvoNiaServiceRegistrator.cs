/*
 * Writes each log line to standard error as level, sender type name, method and message.
 */
using System;
using ServiceFramework.Services;

namespace TelvoNia
{
	public static class TelvoNiaServiceRegistrator
	{
		public static void Log(LogLevel level, object sender, string method, string message)
		{
			Console.Error.WriteLine("{0} {1}.{2}: {3}", level, sender.GetType().Name, method, message);
		}
	}
}

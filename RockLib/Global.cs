/*
 * Holds the console message sink shared through Global.EventHandler, which prints info and
 * warnings to standard output and errors to standard error. It also gives the entry assembly's
 * name and version for display.
 */
using System;
using System.Reflection;

namespace RockLib
{
	/// <summary>
	/// Receives the programs' messages.
	/// </summary>
	public class ConsoleEventHandler
	{
		public void Info(string message)
		{
			Console.WriteLine(message);
		}

		public void Warn(string message)
		{
			Console.WriteLine("Warning: " + message);
		}

		public void Error(string message, Exception exception)
		{
			// Only the exception's message is printed, without its stack trace or inner
			// exceptions.
			Console.Error.WriteLine($"{message}: {exception.Message}");
		}
	}

	public static class Global
	{
		public static readonly ConsoleEventHandler EventHandler = new ConsoleEventHandler();

		/// <summary>
		/// The running program's name and version.
		/// </summary>
		public static string VersionText()
		{
			AssemblyName name = Assembly.GetEntryAssembly().GetName();
			return $"{name.Name} {name.Version}";
		}

		public static short[] AllocateShortArray(int length)
		{
			return new short[length];
		}
	}
}

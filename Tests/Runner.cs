/*
 * Runs a program's .dll through the dotnet host with the given arguments and returns its exit
 * code, with standard output followed by standard error, and also makes fresh temporary
 * directories.
 */
using System.Diagnostics;
using System.IO;

namespace Tests
{
	/// <summary>
	/// Starts one of the programs as a user does, and gives its exit code and output.
	/// </summary>
	public static class Runner
	{
		public static int Run(string program, out string output, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			info.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, program + ".dll"));
			foreach (string arg in args) info.ArgumentList.Add(arg);
			using (Process process = Process.Start(info))
			{
				// Standard error is read in the background while standard output is read to the
				// end, so neither redirected pipe can fill up and stall the child.
				System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
				output = process.StandardOutput.ReadToEnd() + error.Result;
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		public static string TempDirectory()
		{
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(path);
			return path;
		}
	}
}

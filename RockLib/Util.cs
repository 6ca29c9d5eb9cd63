using System;
using System.Collections.Generic;

namespace RockLib
{
	public static class Util
	{
		/// <summary>
		/// Splits args from startIndex on into "-name" / "-name=value" switches and parameters.
		/// Returns false for a switch not in allowedSwitches or a parameter count out of range.
		/// </summary>
		public static bool ParseCommandLine(string[] args, int startIndex, string[] allowedSwitches, int minParameters, int maxParameters, out List<string> parameters, out Dictionary<string, string> switches)
		{
			parameters = new List<string>();
			switches = new Dictionary<string, string>();
			for (int i = startIndex; i < args.Length; i++)
			{
				if (!args[i].StartsWith("-"))
				{
					parameters.Add(args[i]);
					continue;
				}
				string name, value;
				GetKeyValue(args[i].Substring(1), out name, out value);
				if (Array.IndexOf(allowedSwitches, name) < 0) return false;
				switches[name] = value;
			}
			return parameters.Count >= minParameters && parameters.Count <= maxParameters;
		}

		/// <summary>
		/// Splits "key=value" at the first "="; the value is empty when there is none.
		/// </summary>
		public static void GetKeyValue(string text, out string key, out string value)
		{
			int index = text.IndexOf('=');
			key = index < 0 ? text : text.Substring(0, index);
			value = index < 0 ? "" : text.Substring(index + 1);
		}
	}
}

using Serilog.Events;
using Serilog.Formatting;
using System;
using System.IO;
using System.Threading;

namespace GarriTix.Agent.Shared.Log
{
	public class CmTraceFormatter : ITextFormatter
	{
		public void Format(LogEvent logEvent, TextWriter output)
		{
			string message = logEvent.RenderMessage();
			if (logEvent.Exception != null)
			{
				message = message + Environment.NewLine + logEvent.Exception;
			}

			// A string property renders with surrounding quotes, hence the Trim. Without a
			// SourceContext the component is GarriTix.
			string component = logEvent.Properties.TryGetValue("SourceContext", out var sc) ? sc.ToString().Trim('"') : "GarriTix";
			// CMTrace severity: 3 error, 2 warning, 1 everything else, including Debug and
			// Verbose.
			string type = logEvent.Level switch
			{
				LogEventLevel.Error or LogEventLevel.Fatal => "3",
				LogEventLevel.Warning => "2",
				_ => "1"
			};
			string time = logEvent.Timestamp.ToString("HH:mm:ss.fffffff");
			string date = logEvent.Timestamp.ToString("MM-dd-yyyy");
			// This is the thread that formats, not necessarily the one that logged.
			int thread = Thread.CurrentThread.ManagedThreadId;

			// Each entry ends in CRLF, and EscapeForCmTrace turns every newline in the message
			// into CRLF.
			output.Write($"<![LOG[{EscapeForCmTrace(message)}]LOG]!>" + $"<time=\"{time}\" date=\"{date}\" component=\"{EscapeAttr(component)}\" context=\"\" type=\"{type}\" thread=\"{thread}\">\r\n");
		}

		// EscapeForCmTrace() → échappe le corps du message (entre <![LOG[ et ]LOG]!>)
		// EscapeAttr()       → échappe les valeurs attributs (component)
		private static string EscapeForCmTrace(string s)
			=> s.Replace("]]>", "] ]>").Replace("\r", "").Replace("\n", "\r\n");

		private static string EscapeAttr(string s) => s.Replace("\"", "'");
	}
}

/*
 * Static methods do all the writing, and instances only add their type's name as a prefix. One
 * lock serialises every call, so lines from different threads never interleave on the console or
 * in the file.
 */
using System;
using System.Configuration;
using System.IO;

namespace L2.GeneralFunctionLibrary.Logger
{
	public enum LogLevel
	{
		DEBUG,
		INFO,
		WARN,
		ERROR
	}

	public interface ILogger
	{
		void Error(string format, params object[] args);
	}

	// Writes level, time, message and exception to the console and to a log file in the program's folder.
	// The debug level follows the program's setting "DebugLogging".
	public class Logger : ILogger
	{
		private static readonly object SyncRoot = new object();
		private static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "L2DotNetLauncher.log");
		private readonly Type _type;

		public Logger(Type type)
		{
			_type = type;
		}

		public static bool IsDebugEnabled()
		{
			bool debug;
			// A missing or non-boolean setting counts as off. The setting is read again on every
			// DEBUG call.
			return bool.TryParse(ConfigurationManager.AppSettings["DebugLogging"], out debug) && debug;
		}

		public static void Log(LogLevel level, string message)
		{
			Log(level, message, null);
		}

		public static void Log(LogLevel level, string message, Exception ex)
		{
			if (level == LogLevel.DEBUG && !IsDebugEnabled())
				return;
			// The exception text, when there is one, goes on the lines after the message.
			string line = String.Format("{0} {1:yyyy-MM-dd HH:mm:ss.fff} {2}{3}", level, DateTime.Now, message,
				ex != null ? Environment.NewLine + ex : String.Empty);
			lock (SyncRoot)
			{
				Console.WriteLine(line);
				try
				{
					// FileShare.ReadWrite lets other processes keep the log open. An IOException
					// is swallowed, so a failed write never reaches the caller, and the console
					// line has already been written by then.
					using (var log = new StreamWriter(new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
						log.WriteLine(line);
				}
				catch (IOException)
				{
				}
			}
		}

		public static void LogDebug(string message)
		{
			Log(LogLevel.DEBUG, message);
		}

		public static void LogDebug(string message, Exception ex)
		{
			Log(LogLevel.DEBUG, message, ex);
		}

		public static void LogError(string message)
		{
			Log(LogLevel.ERROR, message);
		}

		public static void LogError(string message, Exception ex)
		{
			Log(LogLevel.ERROR, message, ex);
		}

		public void Error(Exception ex)
		{
			Log(LogLevel.ERROR, _type.Name, ex);
		}

		public void Error(string format, params object[] args)
		{
			// With no arguments, the text is used as it stands, so braces in a plain message
			// cannot make String.Format throw.
			Log(LogLevel.ERROR, _type.Name + ": " + (args.Length == 0 ? format : String.Format(format, args)));
		}
	}
}

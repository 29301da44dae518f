/*
 * Appends timestamped, numbered lines to a UTF-8 text file. Init opens a session with a header
 * line and sets the verbosity. Each Put builds a prefix from a running counter and the time
 * elapsed since the class loaded, then appends one line. Done ends writing until Init is called
 * again.
 */
using System;
using System.IO;
using System.Text;

namespace nb2log
{
	static class Log
	{
		public const int Level0	= 0;
		public const int Level1 = 1;

		/// <summary>Открыть лог файл</summary>
		/// <param name="file">Имя файла</param>
		/// <param name="level">Уровень подробности 0..1</param>
		public static bool Init(int level, string file)
		{
			bool rc = true;

			// Cleared first so that, if the header write fails, the Put in the catch block and
			// every later Put write nothing.
			logFile		= string.Empty;
			Version ver	= System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			string s1	= String.Format("[{0:dd.MM.yyy HH:mm:ss}] dordero.dll {1}.{2}.{3}", DateTime.Now,
						ver.Major, ver.Minor, ver.Build) + Environment.NewLine;

			try
			{
				// A blank line separates this session's header from earlier content.
				if (File.Exists(file))
				{
					File.AppendAllText(file, Environment.NewLine, Encoding.GetEncoding("UTF-8"));
				}

				File.AppendAllText(file, s1, Encoding.GetEncoding("UTF-8"));
			}
			catch(Exception e)
			{
				Put("Exception: log file write error. " + e.Message);
				rc = false;
			}

			if (rc)
			{
				logFile		= file;
				// The level is only replaced on success; otherwise it stays at its default of 1.
				verboseLevel	= level;
			}

			return rc;
		}

		static string logFile	= string.Empty;
		static int verboseLevel = 1;

		static int lineCounter = 0;

		static DateTime dtInit = DateTime.Now;

		// Sets dtInit before the first GetLine reads the clock, so the elapsed time is never negative.
		static Log()
		{
		}

		/// <summary>Получить строку из сообщения и счетчика</summary>
		private static string GetLine(string str)
		{
			System.TimeSpan diff		= System.DateTime.Now - dtInit;
			// Elapsed time is turned into a time of day so it formats as hours; 75.5 seconds
			// prints "00:01:15.500", and hours wrap after a day.
			System.DateTime uiDateTime	= new System.DateTime(diff.Ticks);
			string str1					= uiDateTime.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
			// Example result: "00000042 00:01:15.500 > message".
			string str2					= lineCounter.ToString("D8") + " " + str1 + " > " + str;

			// The counter also advances for lines that Put(int, string) later drops, so numbering
			// can skip.
			lineCounter++;
			return str2;
		}

		/// <summary>Получить строку из формата и массива аргументов</summary>
		private static string GetLine(string format, params Object[] args)
		{
			string line = GetLine(string.Empty);
			line += string.Format(format, args);
			return line;
		}

		private static void PutLine(string line)
		{
			// Append the line to the log file.
			if (logFile != string.Empty)
			{
				try
				{
					// The file is opened for every line, and write errors are discarded.
					File.AppendAllText(logFile, line + Environment.NewLine, Encoding.GetEncoding("UTF-8"));
				}
				catch (Exception)
				{
				}
			}
		}

		public static void Put(string str)
		{
			// Written regardless of verbosity.
			string line = GetLine(str);
			PutLine(line);
		}

		public static void Put(int level, string str)
		{
			string line = GetLine(str);
			if (verboseLevel >= level)
			{
				PutLine(line);
			}
		}

		public static void Put(string format, params Object[] args)
		{
			string line = GetLine(format, args);
			PutLine(line);
		}

		public static void Done()
		{
			logFile = string.Empty;
		}
	}
}

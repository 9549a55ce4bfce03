/*
 * Adapts an NLog Logger to Splat's ILogger, so Splat's this.Log() calls are written through NLog.
 * Every Write overload maps the Splat level to the NLog level with the same name and forwards the
 * message, plus the exception when one is given; the Type arguments are ignored. Level is only
 * stored here and is never checked, so any filtering is left to NLog's configuration.
 */
using System;
using System.ComponentModel;
using NLog;
using Splat;
using ILogger = Splat.ILogger;
using LogLevel = Splat.LogLevel;

namespace Sytaro.ConfigurationManager.Support
{
	internal class SytaroNLogLogger : ILogger
	{
		readonly Logger logger;

		public SytaroNLogLogger(Logger logger)
		{
			// Rejecting null here lets every Write call use the logger without checks.
			if (logger == null) throw new ArgumentNullException(nameof(logger));
			this.logger = logger;
		}

		public LogLevel Level { get; set; }

		/// <summary>
		/// Writes the specified message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="logLevel">The log level.</param>
		public void Write(string message, LogLevel logLevel)
		{
			logger.Log(SplatLogLevelToNLogLogLevel(logLevel), message);
		}

		/// <summary>
		/// Translates the Splat logging levels to the NLog logging levels
		/// </summary>
		/// <returns>The log level.</returns>
		/// <param name="logLevel">Splat log level.</param>
		static NLog.LogLevel SplatLogLevelToNLogLogLevel(LogLevel logLevel)
		{
			// Any Splat level outside these five cases throws NotImplementedException, and the
			// throw surfaces from whichever Write call passed it.
			switch (logLevel)
			{
				case LogLevel.Debug:
					return NLog.LogLevel.Debug;
				case LogLevel.Error:
					return NLog.LogLevel.Error;
				case LogLevel.Fatal:
					return NLog.LogLevel.Fatal;
				case LogLevel.Info:
					return NLog.LogLevel.Info;
				case LogLevel.Warn:
					return NLog.LogLevel.Warn;
				default:
					throw new NotImplementedException("LogLevel isn't implemented");
			}
		}

		public void Write(Exception exception, [Localizable(false)] string message, LogLevel logLevel)
		{
			logger.Log(SplatLogLevelToNLogLogLevel(logLevel), exception, message);
		}

		public void Write([Localizable(false)] string message, [Localizable(false)] Type type, LogLevel logLevel)
		{
			logger.Log(SplatLogLevelToNLogLogLevel(logLevel), message);
		}

		public void Write(Exception exception, [Localizable(false)] string message, [Localizable(false)] Type type,
			LogLevel logLevel)
		{
			logger.Log(SplatLogLevelToNLogLogLevel(logLevel), exception, message);
		}
	}
}

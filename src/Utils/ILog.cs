/*
 * Logging contract: message, exception or format-string overloads, each tagged with a LogLevel.
 */
using System; 

namespace MediaController.Utils
{
	public interface ILog
	{		
		void Log(LogLevel level, string message); 
		void Log(LogLevel level, Exception e);
		void Log(LogLevel level, string message, Exception e);
		void Log(LogLevel level, string format, params object[] args);

		LogLevel Level { get; }
	}
}

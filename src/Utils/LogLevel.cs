//Level 			Value 	Example	
//LOGLEVEL_OFF 		0		No information logged.
//LOGLEVEL_CRITICAL	1		Error occurrences that halt some or all protocol operations.
//LOGLEVEL_WARNING	2		An unexpected condition occurred, but recovered.
//LOGLEVEL_INFO		3		Basic information, configuration, etc
//LOGLEVEL_DEBUG	4		Maximum operation information.
//LOGLEVEL_ALL		5		All information.

namespace MediaController.Utils
{
	/// <summary>
	/// Values rise with detail, from OFF at 0 to ALL at 5, as in the table above.
	/// </summary>
	public enum LogLevel
	{
        OFF = 0,
        CRITICAL = 1,
        WARNING = 2,
        INFO = 3,
        DEBUG = 4,
        ALL = 5
    }
}

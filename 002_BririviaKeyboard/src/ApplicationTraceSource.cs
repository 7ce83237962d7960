/*
 * Writes application log messages to one named trace source, flushing after every event so each
 * message reaches its listeners at once.
 */
using System.Diagnostics;

namespace Bririvia.Keyboard
{
	public static class ApplicationTraceSource
	{
		static readonly TraceSource s_source = new TraceSource("bririvia.Keyboard");

		public static void TraceEvent(TraceEventType type, int id, string message)
		{
			s_source.TraceEvent(type, id, message);
			s_source.Flush();
		}
	}
}

// Stand-in for the playout host's debug log (Solrovan.Sys), which no registry serves: channels are
// registered with the host's debug log, which writes each line (channel, level, title, text) to the
// writer the host gives it, the console in the example host.
using System;
using System.Collections.Generic;
using System.IO;

namespace Solrovan.Sys
{
    public static class D23Environment
    {
        public static DebugLog DebugLogImpl { get; set; }
    }

    public class DebugLog
    {
        private readonly TextWriter _output;
        private readonly Dictionary<string, bool> _channels = new Dictionary<string, bool>();

        public DebugLog( TextWriter output )
        {
            _output = output;
        }

        public void Register( string channel, string description, bool enabled )
        {
            lock ( _channels )
            {
                _channels[channel] = enabled;
            }
        }

        /// <summary>
        /// Lines of a channel that is not registered, or registered as disabled, are dropped.
        /// </summary>
        public void Write( string channel, string level, string title, string text )
        {
            lock ( _channels )
            {
                if ( _channels.TryGetValue( channel, out var enabled ) && enabled )
                {
                    _output.WriteLine( $"{DateTime.Now:HH:mm:ss.fff} [{channel}] {level}: {title}: {text}" );
                    _output.Flush();
                }
            }
        }
    }

    public class D2LogStream
    {
        private readonly DebugLog _debugLog;
        private readonly string _channel;

        public D2LogStream( DebugLog debug_log, string channel )
        {
            _debugLog = debug_log;
            _channel = channel;
        }

        public void Error( string title, string text )
        {
            _debugLog.Write( _channel, "Error", title, text );
        }

        public void Warning( string title, string text )
        {
            _debugLog.Write( _channel, "Warning", title, text );
        }

        public void Log( string title, string text )
        {
            _debugLog.Write( _channel, "Log", title, text );
        }
    }
}

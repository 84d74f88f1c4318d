/*
 * Writes plugin log messages to daily text files in a log folder and forwards each formatted line
 * to subscribers. Callers add messages synchronously; each message is also copied to the debug
 * log, raised through MessageAdded and queued. A background task drains the queue in order,
 * appending each row to its file with retries, and Dispose cancels that task through a shared
 * token source. LogFolderPath must be resolved by Init before any write, which the constructor
 * ensures.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommonUtils.Annotations;
using Solrovan;
using Solrovan.Sys;
using D3.Core;
using NetHelpers;

namespace ViDiGoIntegrationBL.Utils
{
    public class ViDiGoLogManager : IDisposable
    {
        #region Constants

        public const string LOG_FOLDER_PATH = @"ViDiGo_LOG";

        #endregion

        #region Fields

        /// <summary>
        /// Pending rows in arrival order; the head row stays in place until its write completes.
        /// </summary>
        private readonly ThreadSafeList<LogRow> _queue = new ThreadSafeList<LogRow>();
        private readonly D2LogStream _debugLog;

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        #endregion

        #region Properties

        public string LogFolderPath { get; private set; }
        public event Action<string> MessageAdded;


        #endregion

        #region Class Methods

        public ViDiGoLogManager( [NotNull] D2LogStream debug_log )
        {
            _debugLog = debug_log ?? throw new ArgumentNullException( nameof( debug_log ) );

            Init( null );
        }

        /// <summary>
        /// A null log_path selects LOG_FOLDER_PATH. The folder sits one level above the system
        /// path, so a system path of C:\App\Sys yields C:\App\ViDiGo_LOG. A failure to create the
        /// folder is only logged.
        /// </summary>
        public void Init( string log_path )
        {
            string path = Path.Combine( SolrovanEnvironment.ConfigurationImpl.GetSystemPath(), @"../", log_path ?? LOG_FOLDER_PATH );
            this.LogFolderPath = Path.GetFullPath( path );

            try
            {
                if ( !Directory.Exists( this.LogFolderPath ) )
                {
                    Directory.CreateDirectory( this.LogFolderPath );
                }
            }
            catch ( Exception ex )
            {
                _debugLog.Error( "ViDiGo error", "Failed to create log folder '" + this.LogFolderPath + "' \r\n" + ExceptionExpander.Expand( ex ) );
            }
        }

        public void AddMessage( string msg )
        {
            this.AddCustomMessage( false, msg, msg );
        }

        public void AddError( string msg )
        {
            this.AddCustomMessage( true, msg, msg );
        }

        public void AddCustomMessage( bool error, string msg_to_vidigo_log, string msg_to_dbg_log )
        {
            this.AddToQueue( msg_to_vidigo_log, error );
            if ( error )
            {
                _debugLog.Error( "ViDiGo error", "ViDiGo error \r\n" + msg_to_dbg_log );
            }
            else
            {
                _debugLog.Log( "ViDiGo info", "ViDiGo info \r\n" + msg_to_dbg_log );
            }
        }

        private void AddToQueue( string msg, bool error )
        {
            DateTime now = DateTime.Now;
            // The file name comes from the local date, so rows written after midnight go to a new
            // file.
            string fileName = $"{now.Date:yyyy-MM-dd}.txt";

            string timeString = now.TimeOfDay.ToString( @"hh\:mm\:ss\.fff" );
            string isError = error ? "Error!" : string.Empty;
            // Produces, for example, "14:05:09.123 Error! === text" plus a newline; non-error
            // lines have an empty marker between two spaces.
            string msgToWrite = $"{timeString} {isError} === {msg}{Environment.NewLine}";

            // Raised on the caller's thread before queuing, so handlers run synchronously and must
            // marshal to their own thread.
            this.MessageAdded?.Invoke( msgToWrite );

            LogRow row = new LogRow {
                                        FileName = fileName,
                                        Message = msgToWrite
                                    };
            // A drain task is started only when AddCheckEmpty returns true; otherwise the row is
            // left for ProcessQueue, which keeps looping until the queue is empty.
            if ( this._queue.AddCheckEmpty( row ) )
            {
                _ = Task.Run( () => {
                                  this.ProcessQueue( this._cts.Token );
                              },
                              this._cts.Token
                            );
            }
        }

        private void ProcessQueue( CancellationToken ct )
        {
            Func<LogRow, Task> writeRow = async log_row => {
                                          string filePath = Path.Combine( this.LogFolderPath, log_row.FileName );
                                          string err = string.Empty;
                                          // Makes up to five attempts with a 500 ms pause after
                                          // each failure, so a row that never writes takes about
                                          // 2.5 seconds before the error is logged; the row is
                                          // then dropped.
                                          for ( int i = 0 ; i < 5 ; i++ )
                                          {
                                              try
                                              {
                                                  File.AppendAllText( filePath, log_row.Message );
                                              }
                                              catch ( Exception ex )
                                              {
                                                  err = ExceptionExpander.Expand( ex );
                                                  // Cancelling the token makes this delay throw, which
                                                  // escapes writeRow and ends ProcessQueue.
                                                  await Task.Delay( 500, ct );
                                                  continue;
                                              }
                                              return;
                                          }
                                          _debugLog.Error( "ViDiGo error", $"Failed to write log to file '{filePath}' \r\n{err}" );
                                      };

            while ( this._queue.TryPeekHead( out LogRow row ) )
            {
                if ( ct.IsCancellationRequested )
                {
                    ct.ThrowIfCancellationRequested();
                }
                writeRow( row ).GetAwaiter().GetResult();
                // Popping only after the write keeps the row in the queue while it is being
                // written.
                this._queue.PopHead( out _ );
            }
        }

        #endregion
    
        private class LogRow
        {
            public string FileName { get; set; }
            public string Message { get; set; }
        }

        public void Dispose()
        {
            // Cancels any running drain task, so rows still queued are not written.
            _cts?.Cancel();
        }
    }
}

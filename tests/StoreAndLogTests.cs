/*
 * Tests the plug-in's settings store and log through a fresh TestHost per test. Saving a config
 * raises ConfigChanged once and the config reads back unchanged, even after the store and plug-in
 * are rebuilt over the same system folder. A missing, empty or malformed stored value gives the
 * defaults, and only the malformed value is reported in the debug output. Log rows go to a day
 * file, to MessageAdded subscribers and to the debug log, and tests poll with WaitFor before
 * reading that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Solrovan;
using ViDiGoIntegrationBL.Config.Items;
using ViDiGoIntegrationBL.Utils;
using Xunit;

namespace ViDiGoIntegrationBL.Tests
{
    /// <summary>
    /// The settings store and the plug-in log, through the plug-in manager the host creates.
    /// </summary>
    public class StoreAndLogTests
    {
        [Fact]
        public void SavedConfig_IsReadBack_AlsoAfterTheHostRestarts()
        {
            // Each host gets its own temporary root, which Dispose deletes.
            using ( var host = new TestHost() )
            {
                var config = new ViDiGoPluginConfig
                {
                    IsEnabled = true, TargetUri = "http://127.0.0.1:9/x/", BlackListTypes = 17, NonTitleAttribute = "Kind",
                    ReplacementAttributes = new List<ReplacementAttributesItem> { new ReplacementAttributesItem { Type = MediaType.News, TitleAttribute = "Headline" } },
                    BroadcastItemSerializationOptions = { WriteType = false },
                    LogFolderPath = ViDiGoLogManager.LOG_FOLDER_PATH
                };
                var changed = 0;
                host.PluginManager.ConfigProvider.ConfigChanged += ( sender, args ) => changed++;

                Assert.True( host.PluginManager.ConfigProvider.SaveConfig( config ) );

                Assert.Equal( 1, changed );
                // Comparing serialized JSON checks every serialized property instead of object
                // identity.
                var expected = JsonConvert.SerializeObject( config );
                Assert.Equal( expected, JsonConvert.SerializeObject( host.PluginManager.ConfigProvider.GetConfig() ) );
                // A new Configuration over the same SystemPath, followed by Start, leaves the
                // persisted store as the only source for the second read.
                host.Subscriber.Dispose();
                SolrovanEnvironment.ConfigurationImpl = new Configuration( host.SystemPath );
                host.Start();
                Assert.Equal( expected, JsonConvert.SerializeObject( host.PluginManager.ConfigProvider.GetConfig() ) );
            }
        }

        [Theory]
        [InlineData( null )]
        [InlineData( "" )]
        [InlineData( "{broken" )]
        public void MissingEmptyOrBrokenValue_GivesDefaults_AndBrokenIsLogged( string stored )
        {
            using ( var host = new TestHost() )
            {
                // With null nothing is written, which covers a missing value; "" and "{broken" are
                // stored as given.
                if ( stored != null )
                {
                    SolrovanEnvironment.ConfigurationImpl.GetSettingsNode( typeof( ViDiGoPluginConfig ), "root" ).SetValue( "config", stored );
                }

                var config = host.PluginManager.ConfigProvider.GetConfig();

                // Even the defaults come back with LogFolderPath set to the manager's constant.
                var defaults = new ViDiGoPluginConfig { LogFolderPath = ViDiGoLogManager.LOG_FOLDER_PATH };
                Assert.Equal( JsonConvert.SerializeObject( defaults ), JsonConvert.SerializeObject( config ) );
                // Only "{broken" may produce the error line; null and "" must log nothing.
                Assert.Equal( stored == "{broken", host.DebugOutput.Contains( "Error: Failed to read ViDiGo settings: {broken" ) );
            }
        }

        [Fact]
        public void LogMessages_GoToTheDayFile_TheDebugLogAndMessageAdded()
        {
            using ( var host = new TestHost() )
            {
                var log = host.PluginManager.LogManager;
                var added = new List<string>();
                log.MessageAdded += added.Add;

                log.AddMessage( "hello" );
                log.AddError( "oops" );

                // The log folder is ViDiGo_LOG, a sibling of the system folder inside the
                // temporary root.
                var folder = Path.GetFullPath( Path.Combine( host.SystemPath, "..", "ViDiGo_LOG" ) );
                Assert.Equal( folder, log.LogFolderPath );
                var file = Path.Combine( folder, DateTime.Now.ToString( "yyyy-MM-dd" ) + ".txt" );
                TestHost.WaitFor( () => File.Exists( file ) && File.ReadAllText( file ).Contains( "oops" ), "the log file" );
                var lines = File.ReadAllLines( file );
                // The first row is a stop notice written before the test's two messages, so
                // exactly three rows exist.
                Assert.Equal( 3, lines.Length );
                Assert.EndsWith( "  === ViDiGo notification stopped by config changes", lines[0] );
                // Info rows read like "12:03:45.120  === hello", with two spaces where error rows
                // have " Error!".
                Assert.Matches( @"^\d\d:\d\d:\d\d\.\d{3}  === hello$", lines[1] );
                Assert.Matches( @"^\d\d:\d\d:\d\d\.\d{3} Error! === oops$", lines[2] );
                // MessageAdded gets each row with its newline, but not the earlier stop notice.
                Assert.Equal( new[] { lines[1] + Environment.NewLine, lines[2] + Environment.NewLine }, added );
                // The debug entries contain "\r\n" literally, whatever Environment.NewLine is.
                Assert.Contains( "Log: ViDiGo info: ViDiGo info \r\nhello", host.DebugOutput );
                Assert.Contains( "Error: ViDiGo error: ViDiGo error \r\noops", host.DebugOutput );
            }
        }

        [Fact]
        public void AFailedWrite_IsRetriedBeforeLaterRowsAreWritten()
        {
            using ( var host = new TestHost() )
            {
                var log = host.PluginManager.LogManager;
                var file = Path.Combine( log.LogFolderPath, DateTime.Now.ToString( "yyyy-MM-dd" ) + ".txt" );
                log.AddMessage( "ready" );
                TestHost.WaitFor( () => File.Exists( file ) && File.ReadAllText( file ).Contains( "ready" ), "the first row" );

                // A folder in the day file's place makes each append fail until it is gone.
                File.Delete( file );
                Directory.CreateDirectory( file );
                log.AddMessage( "first" );
                // The pause lets the writer try the append and fail while the folder still blocks
                // the path.
                Thread.Sleep( 200 );
                // Once the folder is removed, the pending retry can create the file.
                Directory.Delete( file );
                log.AddMessage( "second" );

                TestHost.WaitFor( () => File.Exists( file ) && File.ReadAllText( file ).Contains( "first" ) && File.ReadAllText( file ).Contains( "second" ), "both rows" );
                var lines = File.ReadAllLines( file );
                // The file now holds only the rows written after the deletion, and the retried row
                // comes before the later one.
                Assert.EndsWith( "=== first", lines[0] );
                Assert.EndsWith( "=== second", lines[1] );
                // A write that succeeds on retry must not be reported as a failure.
                Assert.DoesNotContain( "Failed to write log", host.DebugOutput );
            }
        }
    }
}

// The example host: does the playout host's part for the plug-in and no more. It sets the host's
// environment up over a system folder, gets the plug-in manager, optionally opens the settings
// dialog, subscribes the plug-in to player events and sends it each event file in turn.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using D23API.ViDiGo;
using Solrovan;
using Solrovan.Events;
using Solrovan.Sys;
using ViDiGoIntegrationBL;
using ViDiGoIntegrationBL.Logic;

namespace ExampleHost
{
    public static class Program
    {
        private const int PAUSE_BETWEEN_EVENTS_MS = 1000;

        [STAThread]
        public static int Main( string[] args )
        {
            var show_settings = args.Contains( "--settings" );
            var paths = args.Where( x => x != "--settings" ).ToArray();
            if ( paths.Length == 0 )
            {
                Console.WriteLine( "usage: ExampleHost.exe [--settings] <system folder> [event.xml ...]" );
                return 1;
            }

            SolrovanEnvironment.ConfigurationImpl = new Configuration( paths[0] );
            D23Environment.DebugLogImpl = new DebugLog( Console.Out );
            SolrovanEnvironment.PluginManagerImpl = new PluginManager( typeof( ViDiGoPluginManager ).Assembly );

            var plugin_manager = (IViDiGoPluginManager) SolrovanEnvironment.PluginManagerImpl.CompositeImport( typeof( IViDiGoPluginManager ) );
            if ( show_settings )
            {
                // The settings dialog is WPF, which opens on Windows only: under Mono the plug-in
                // logs that WPF can't be loaded and goes on.
                plugin_manager.ShowConfigDialog( IntPtr.Zero );
            }

            using ( var subscriber = new ViDiGoXPlayerSubscriber() )
            {
                subscriber.Subscribe();
                foreach ( var path in paths.Skip( 1 ) )
                {
                    Console.WriteLine( $"Sending {path}" );
                    EventManager.Send( "PLAYER_PLAYBACK_STATUS", "NOTIFY", new XmlEvent( File.ReadAllText( path ) ) );
                    // The pause lets the plug-in post and write its log before the next event, and
                    // before the subscriber is disposed after the last one.
                    Thread.Sleep( PAUSE_BETWEEN_EVENTS_MS );
                }
            }

            return 0;
        }
    }
}

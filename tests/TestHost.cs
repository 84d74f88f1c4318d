using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using D23API.ViDiGo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solrovan;
using Solrovan.Events;
using Solrovan.Sys;
using ViDiGoIntegrationBL.Config.Items;
using ViDiGoIntegrationBL.Logic;
using Xunit;

// The debug log, the settings store and the event server are process-wide.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace ViDiGoIntegrationBL.Tests
{
    /// <summary>
    /// Does the host's part as the example host does, over a fresh system folder, with a listener on
    /// 127.0.0.1 that takes the plug-in's posts.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        private static readonly TimeSpan _timeout = TimeSpan.FromSeconds( 30 );

        private readonly string _root = Path.Combine( Path.GetTempPath(), "vidigo-tests-" + Guid.NewGuid().ToString( "N" ) );
        private readonly StringWriter _debugOutput = new StringWriter();
        private readonly TextWriter _debugWriter;
        private readonly HttpListener _listener = new HttpListener();
        private readonly BlockingCollection<string> _posts = new BlockingCollection<string>();

        public string SystemPath => Path.Combine( _root, "system" );
        public string TargetUri { get; }
        public ViDiGoPluginManager PluginManager { get; private set; }
        public ViDiGoXPlayerSubscriber Subscriber { get; private set; }

        public string DebugOutput
        {
            get
            {
                lock ( _debugWriter )
                {
                    return _debugOutput.ToString();
                }
            }
        }

        /// <summary>
        /// With a config, it is in the host's settings store before the plug-in starts, with
        /// TargetUri at the listener unless the config sets it.
        /// </summary>
        public TestHost( ViDiGoPluginConfig config = null )
        {
            TargetUri = $"http://127.0.0.1:{FreePort()}/vidigo/";
            _listener.Prefixes.Add( TargetUri );
            _listener.Start();
            _listener.BeginGetContext( OnRequest, null );

            _debugWriter = TextWriter.Synchronized( _debugOutput );
            D23Environment.DebugLogImpl = new DebugLog( _debugWriter );
            SolrovanEnvironment.ConfigurationImpl = new Configuration( SystemPath );
            if ( config != null )
            {
                config.TargetUri = config.TargetUri ?? TargetUri;
                SolrovanEnvironment.ConfigurationImpl.GetSettingsNode( typeof( ViDiGoPluginConfig ), "root" ).SetValue( "config", JsonConvert.SerializeObject( config ) );
            }

            Start();
        }

        /// <summary>
        /// Starts the plug-in as the host does: a new plug-in manager over the plug-in's assembly,
        /// then the subscriber.
        /// </summary>
        public void Start()
        {
            SolrovanEnvironment.PluginManagerImpl = new PluginManager( typeof( ViDiGoPluginManager ).Assembly );
            PluginManager = (ViDiGoPluginManager) SolrovanEnvironment.PluginManagerImpl.CompositeImport( typeof( IViDiGoPluginManager ) );
            Subscriber = new ViDiGoXPlayerSubscriber();
            Subscriber.Subscribe();
        }

        public static ViDiGoPluginConfig Enabled()
        {
            return new ViDiGoPluginConfig { IsEnabled = true };
        }

        public void Send( string xml )
        {
            EventManager.Send( "PLAYER_PLAYBACK_STATUS", "NOTIFY", new XmlEvent( xml ) );
        }

        /// <summary>
        /// The next post's BroadcastItem array.
        /// </summary>
        public JArray NextPost()
        {
            Assert.True( _posts.TryTake( out var body, _timeout ), "no post came" );
            return (JArray) JObject.Parse( body )["BroadcastItem"];
        }

        /// <summary>
        /// The names of the now and next items of the next post; a dummy item has an empty name.
        /// </summary>
        public string NextPostNames()
        {
            return string.Join( "|", NextPost().Select( x => (string) x["Name"] ) );
        }

        /// <summary>
        /// Fails unless the post that comes after the ones already taken is the sentinel's, so an
        /// event sent before it has not been posted.
        /// </summary>
        public void AssertOnlySentinelPosted()
        {
            Send( Queue( Item( 900, "Sentinel", playing: true ), Item( 901, "After" ) ) );
            Assert.Equal( "Sentinel|After", NextPostNames() );
            Assert.Empty( _posts );
        }

        public static void WaitFor( Func<bool> condition, string what )
        {
            var stopwatch = Stopwatch.StartNew();
            while ( !condition() )
            {
                Assert.True( stopwatch.Elapsed < _timeout, "timed out waiting for " + what );
                System.Threading.Thread.Sleep( 20 );
            }
        }

        public static string Queue( params string[] items )
        {
            return QueueWith( "", items );
        }

        public static string QueueWith( string header, params string[] items )
        {
            return $"<PlayerQueue>{header}{string.Concat( items )}</PlayerQueue>";
        }

        /// <summary>
        /// One queue item: its artist is "name Artist", its title the name, its file "name.wav".
        /// </summary>
        public static string Item( int id, string name, bool playing = false, int block_type = 16, int media_type = 1,
            string attribs = "", string file_name = null, int roll_in = 0, int runtime = 60000, string extra = "" )
        {
            return $"<ELEM><STATUS>{( playing ? "playing" : "waiting" )}</STATUS><Block><FileName>b.blk</FileName><Type>{block_type}</Type></Block>{extra}"
                   + $"<Elem><ID>{id}</ID><Freq>25</Freq><StartTime>{id}</StartTime><Runtime>{runtime}</Runtime>"
                   + $"<FONO_INFO><FileName>{file_name ?? name + ".wav"}</FileName><RollIn>{roll_in}</RollIn><Type>{media_type}</Type>"
                   + $"<FONO_STRING_INFO><Artist>{name} Artist</Artist><Name>{name}</Name><Category>Pop</Category></FONO_STRING_INFO></FONO_INFO>"
                   + $"<UserAttribs>{attribs}</UserAttribs></Elem></ELEM>";
        }

        public static string Attrib( string name, string value )
        {
            return $"<ELEM><Name>{name}</Name><Value>{value}</Value></ELEM>";
        }

        private void OnRequest( IAsyncResult result )
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext( result );
                _listener.BeginGetContext( OnRequest, null );
            }
            catch ( Exception exception ) when ( exception is ObjectDisposedException || exception is HttpListenerException )
            {
                return;
            }

            using ( var reader = new StreamReader( context.Request.InputStream ) )
            {
                _posts.Add( reader.ReadToEnd() );
            }

            context.Response.Close();
        }

        private static int FreePort()
        {
            var listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            var port = ( (IPEndPoint) listener.LocalEndpoint ).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Subscriber.Dispose();
            _listener.Close();
            try
            {
                Directory.Delete( _root, true );
            }
            catch ( IOException )
            {
            }
        }
    }
}

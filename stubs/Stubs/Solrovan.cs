// Stand-in for the playout host's SDK (Solrovan, Solrovan.AirSchedule, Solrovan.Plugins), which no
// registry serves: the media and block types, the environment with its settings store and plug-in
// manager. The settings store and the plug-in manager are the host's side, as the example host and
// the tests use them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace Solrovan
{
    public enum MediaType
    {
        UnDef = 0,
        Music = 1,
        Jingle = 2,
        Commercial = 3,
        News = 4,
        Voice = 5
    }

    public static class SolrovanEnvironment
    {
        public static Configuration ConfigurationImpl { get; set; }

        public static PluginManager PluginManagerImpl { get; set; }
    }

    /// <summary>
    /// The host's settings store over its system folder: every node is kept in one JSON file there,
    /// written on each change, so a saved value is there at the next start.
    /// </summary>
    public class Configuration
    {
        public const string SETTINGS_FILE_NAME = "settings.json";

        private readonly string _systemPath;
        private readonly string _settingsFile;
        private readonly Dictionary<string, Dictionary<string, object>> _nodes;

        public Configuration( string system_path )
        {
            _systemPath = Path.GetFullPath( system_path );
            _settingsFile = Path.Combine( _systemPath, SETTINGS_FILE_NAME );
            _nodes = File.Exists( _settingsFile )
                ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, object>>>( File.ReadAllText( _settingsFile ) )
                : new Dictionary<string, Dictionary<string, object>>();
        }

        public string GetSystemPath()
        {
            return _systemPath;
        }

        public SettingsNode GetSettingsNode( Type owner, string node_name )
        {
            return new SettingsNode( this, owner.FullName + "/" + node_name );
        }

        internal object GetValue( string node_key, string key )
        {
            lock ( _nodes )
            {
                return _nodes.TryGetValue( node_key, out var node ) && node.TryGetValue( key, out var value ) ? value : null;
            }
        }

        internal void SetValue( string node_key, string key, object value )
        {
            lock ( _nodes )
            {
                if ( !_nodes.TryGetValue( node_key, out var node ) )
                {
                    _nodes[node_key] = node = new Dictionary<string, object>();
                }

                node[key] = value;
                Directory.CreateDirectory( _systemPath );
                File.WriteAllText( _settingsFile, JsonConvert.SerializeObject( _nodes, Formatting.Indented ) );
            }
        }
    }

    public class SettingsNode
    {
        private readonly Configuration _configuration;
        private readonly string _nodeKey;

        internal SettingsNode( Configuration configuration, string node_key )
        {
            _configuration = configuration;
            _nodeKey = node_key;
        }

        public object GetValue( string key )
        {
            return _configuration.GetValue( _nodeKey, key );
        }

        public void SetValue( string key, object value )
        {
            _configuration.SetValue( _nodeKey, key, value );
        }
    }

    /// <summary>
    /// The host's plug-in manager over the assemblies it is given: the class marked
    /// [Exporting(contract)] is created on the first import of that contract and returned after that.
    /// </summary>
    public class PluginManager
    {
        private readonly Assembly[] _assemblies;
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public PluginManager( params Assembly[] assemblies )
        {
            _assemblies = assemblies;
        }

        public object CompositeImport( Type contract )
        {
            lock ( _instances )
            {
                if ( !_instances.TryGetValue( contract, out var instance ) )
                {
                    var type = _assemblies.SelectMany( LoadableTypes )
                                          .FirstOrDefault( x => x.GetCustomAttributes<Plugins.ExportingAttribute>().Any( a => a.ContractType == contract ) );
                    instance = type == null ? null : Activator.CreateInstance( type );
                    _instances[contract] = instance;
                }

                return instance;
            }
        }

        /// <summary>
        /// The types that can be loaded here: a type built on a library this machine lacks (WPF
        /// under Mono) is passed over.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes( Assembly assembly )
        {
            try
            {
                return assembly.GetTypes();
            }
            catch ( ReflectionTypeLoadException exception )
            {
                return exception.Types.Where( x => x != null );
            }
        }
    }
}

namespace Solrovan.AirSchedule
{
    public enum BlockType
    {
        Commercial = 1,
        News = 2,
        Broadcast = 4,
        Music = 16,
        Undefined = 1073741824
    }
}

namespace Solrovan.Plugins
{
    [AttributeUsage( AttributeTargets.Class )]
    public class ExportingAttribute : Attribute
    {
        public Type ContractType { get; }

        public ExportingAttribute( Type contract_type )
        {
            ContractType = contract_type;
        }
    }
}

// Stand-in for the playout host's event server (Solrovan.Events), which no registry serves: an
// in-process server. Each connection delivers, on a thread of its own, the events sent under a
// name and type it subscribed to; XmlEvent is an event that carries its XML text.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Solrovan.Events
{
    public interface IEvent
    {
        string SaveToXmlStr();
    }

    public interface IEventEndPoint
    {
        bool OnAcceptEvent( IEvent evt );

        IEvent OnEvent( IEvent incoming );

        string EventEndPointName { get; }
    }

    public interface IEventServerConnection
    {
        void Subscribe( string event_name, string event_type, string filter );

        void Disconnect();
    }

    public class XmlEvent : IEvent
    {
        private readonly string _xml;

        public XmlEvent( string xml )
        {
            _xml = xml;
        }

        public string SaveToXmlStr()
        {
            return _xml;
        }
    }

    public static class EventManager
    {
        private static readonly List<Connection> _connections = new List<Connection>();

        public static IEventServerConnection Connect( IEventEndPoint end_point, string thread_name )
        {
            var connection = new Connection( end_point, thread_name );
            lock ( _connections )
            {
                _connections.Add( connection );
            }

            return connection;
        }

        /// <summary>
        /// The host's call: queues the event for every connected end point subscribed to its name
        /// and type.
        /// </summary>
        public static void Send( string event_name, string event_type, IEvent evt )
        {
            lock ( _connections )
            {
                foreach ( var connection in _connections.Where( x => x.IsSubscribed( event_name, event_type ) ) )
                {
                    connection.Queue.Add( evt );
                }
            }
        }

        private class Connection : IEventServerConnection
        {
            private readonly IEventEndPoint _endPoint;
            private readonly HashSet<string> _subscriptions = new HashSet<string>();

            public BlockingCollection<IEvent> Queue { get; } = new BlockingCollection<IEvent>();

            public Connection( IEventEndPoint end_point, string thread_name )
            {
                _endPoint = end_point;
                new Thread( Deliver ) { Name = thread_name, IsBackground = true }.Start();
            }

            public bool IsSubscribed( string event_name, string event_type )
            {
                lock ( _subscriptions )
                {
                    return _subscriptions.Contains( event_name + "/" + event_type );
                }
            }

            /// <summary>
            /// An empty filter takes every event of that name and type.
            /// </summary>
            public void Subscribe( string event_name, string event_type, string filter )
            {
                lock ( _subscriptions )
                {
                    _subscriptions.Add( event_name + "/" + event_type );
                }
            }

            public void Disconnect()
            {
                lock ( _connections )
                {
                    _connections.Remove( this );
                    Queue.CompleteAdding();
                }
            }

            private void Deliver()
            {
                foreach ( var evt in Queue.GetConsumingEnumerable() )
                {
                    if ( _endPoint.OnAcceptEvent( evt ) )
                    {
                        _endPoint.OnEvent( evt );
                    }
                }
            }
        }
    }
}

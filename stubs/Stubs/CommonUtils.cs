// Stand-in for the maker's utility libraries (CommonUtils, NetHelpers, D3.Core, DJinUtils.D3API),
// which no registry serves: only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using Solrovan;

namespace CommonUtils
{
    public abstract class BaseNotifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged( [CallerMemberName] string property_name = null )
        {
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
        }
    }
}

namespace CommonUtils.Annotations
{
    [AttributeUsage( AttributeTargets.All )]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage( AttributeTargets.All )]
    public sealed class CanBeNullAttribute : Attribute
    {
    }
}

namespace CommonUtils.Extensions.Xml
{
    /// <summary>
    /// Null-safe readers of an element's value: the default when the element is missing or its
    /// value does not parse.
    /// </summary>
    public static class XElementExtensions
    {
        public static int ToInt( this XElement element, int default_value )
        {
            return int.TryParse( element?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value ) ? value : default_value;
        }

        public static long ToLong( this XElement element, long default_value )
        {
            return long.TryParse( element?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value ) ? value : default_value;
        }

        public static string ToString( this XElement element, string default_value )
        {
            return element?.Value ?? default_value;
        }
    }
}

namespace CommonUtils.Helpers
{
    public static class EnumHelper
    {
        public static T ParseEnum<T>( int value, T default_value ) where T : struct
        {
            return Enum.IsDefined( typeof( T ), value ) ? (T) Enum.ToObject( typeof( T ), value ) : default_value;
        }
    }
}

namespace CommonUtils.Log.Helpers
{
    public static class ExceptionExpander
    {
        /// <summary>
        /// The exception and each of its inner ones: type, message and stack trace.
        /// </summary>
        public static string Expand( Exception exception )
        {
            var text = new StringBuilder();
            for ( var current = exception ; current != null ; current = current.InnerException )
            {
                text.AppendLine( $"{current.GetType().FullName}: {current.Message}" ).AppendLine( current.StackTrace );
            }

            return text.ToString();
        }
    }
}

namespace NetHelpers
{
    public static class ExceptionExpander
    {
        public static string Expand( Exception exception )
        {
            return CommonUtils.Log.Helpers.ExceptionExpander.Expand( exception );
        }
    }
}

namespace D3.Core
{
    /// <summary>
    /// A queue guarded by a lock.
    /// </summary>
    public class ThreadSafeList<T>
    {
        private readonly Queue<T> _items = new Queue<T>();

        /// <summary>
        /// Adds the item at the tail; true when the list was empty before.
        /// </summary>
        public bool AddCheckEmpty( T item )
        {
            lock ( _items )
            {
                _items.Enqueue( item );
                return _items.Count == 1;
            }
        }

        public bool TryPeekHead( out T item )
        {
            lock ( _items )
            {
                var found = _items.Count > 0;
                item = found ? _items.Peek() : default( T );
                return found;
            }
        }

        public bool PopHead( out T item )
        {
            lock ( _items )
            {
                var found = _items.Count > 0;
                item = found ? _items.Dequeue() : default( T );
                return found;
            }
        }
    }
}

namespace DJinUtils.D3API
{
    public static class MediaElemHelper
    {
        public static string MediaTypeToString( MediaType media_type )
        {
            return media_type.ToString();
        }
    }
}

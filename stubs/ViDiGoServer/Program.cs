// Stand-in for the ViDiGo server, which cannot be had here: it listens on the URL prefix given as
// its argument, prints the body of each POST and answers 200, until it is stopped.
using System;
using System.IO;
using System.Net;

namespace ViDiGoServer
{
    public static class Program
    {
        public static int Main( string[] args )
        {
            if ( args.Length != 1 )
            {
                Console.WriteLine( "usage: ViDiGoServer.exe <url prefix, e.g. http://127.0.0.1:8085/vidigo/>" );
                return 1;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add( args[0] );
            listener.Start();
            Console.WriteLine( $"ViDiGo server stand-in listening on {args[0]}" );

            while ( true )
            {
                var context = listener.GetContext();
                using ( var reader = new StreamReader( context.Request.InputStream, context.Request.ContentEncoding ) )
                {
                    var body = reader.ReadToEnd();
                    if ( context.Request.HttpMethod == "POST" )
                    {
                        Console.WriteLine( $"{DateTime.Now:HH:mm:ss.fff} POST {context.Request.Url}{Environment.NewLine}{body}" );
                    }
                }

                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}

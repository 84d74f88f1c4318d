/*
 * Checks the plug-in's now/next forwarding from end to end: each test builds a TestHost with a
 * plug-in config, sends player queue XML made with the Queue, QueueWith, Item and Attrib helpers,
 * and inspects the JSON array the host reports as posted or the text written to its debug log. The
 * first array element is the now item and the second the next one, and NextPostNames joins their
 * names with "|", so "Song|" means no next item and "|X" means no now item.
 * AssertOnlySentinelPosted expects no post before the host's sentinel, which proves that earlier
 * events posted nothing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Solrovan;
using Solrovan.Events;
using ViDiGoIntegrationBL.Config.Items;
using Xunit;
using static ViDiGoIntegrationBL.Tests.TestHost;

namespace ViDiGoIntegrationBL.Tests
{
    /// <summary>
    /// Now/next forwarding: queue events in through the host's event server, posts out.
    /// </summary>
    public class ForwardingTests
    {
        [Fact]
        public void Event_PostsNowAndNextItems()
        {
            using ( var host = new TestHost( Enabled() ) )
            {
                host.Send( Queue( Item( 1, "Song", playing: true ), Item( 2, "Jingle", media_type: 2 ) ) );

                // The expected array gives the full shape of one item; it is compared as formatted
                // text, so property order counts as well as values.
                var expected = JArray.Parse( @"[
                    { Name: 'Song', Duration: '00:01:00', MsStartOffset: '0', Artist: 'Song Artist', Title: 'Song', Type: 'Music', Category: 'Pop' },
                    { Name: 'Jingle', Duration: '00:01:00', MsStartOffset: '0', Artist: 'Jingle Artist', Title: 'Jingle', Type: 'Jingle', Category: 'Pop' } ]" );
                Assert.Equal( expected.ToString(), host.NextPost().ToString() );
            }
        }

        [Fact]
        public void Item_NameRollInAndRuntime_AreSentConverted()
        {
            using ( var host = new TestHost( Enabled() ) )
            {
                // Runtime 225000 read as milliseconds is 225 s, hence 00:03:45; 90000000 ms is 25
                // h, and the expected 01:00:00 keeps only the hours past the whole day. The
                // expected 2000 is the roll-in of 50 at the Freq of 25 the items carry, in ms.
                host.Send( Queue( Item( 1, "Song", playing: true, file_name: @"Song_(1a2b3c4d) copy.wav", roll_in: 50, runtime: 225000 ),
                                  Item( 2, "Next", roll_in: -5, runtime: 90000000 ) ) );

                var post = host.NextPost();
                Assert.Equal( new[] { "Song", "00:03:45", "2000" }, new[] { (string) post[0]["Name"], (string) post[0]["Duration"], (string) post[0]["MsStartOffset"] } );
                Assert.Equal( new[] { "Next", "01:00:00", "0" }, new[] { (string) post[1]["Name"], (string) post[1]["Duration"], (string) post[1]["MsStartOffset"] } );
                // A negative roll-in is sent as 0 and written to the debug log rather than
                // rejecting the item.
                Assert.Contains( "'RoolIn'='-5': negative value", host.DebugOutput );
            }
        }

        [Theory]
        [InlineData( false, null )]
        [InlineData( true, "" )]
        public void DisabledOrNoTargetUri_PostsNothing_UntilASavedConfigEnablesIt( bool is_enabled, string target_uri )
        {
            // OnEvent is called here as the event server calls it, so each event is taken before the
            // next save.
            using ( var host = new TestHost( new ViDiGoPluginConfig { IsEnabled = is_enabled, TargetUri = target_uri } ) )
            {
                // The first event must bring no post at all, so the first post after the save
                // holds only item 2, with no next item.
                host.Subscriber.OnEvent( new XmlEvent( Queue( Item( 1, "Ignored", playing: true ) ) ) );

                var config = host.PluginManager.ConfigProvider.GetConfig();
                config.IsEnabled = true;
                config.TargetUri = host.TargetUri;
                Assert.True( host.PluginManager.ConfigProvider.SaveConfig( config ) );
                host.Send( Queue( Item( 2, "Song", playing: true ) ) );
                Assert.Equal( "Song|", host.NextPostNames() );

                config.IsEnabled = false;
                host.PluginManager.ConfigProvider.SaveConfig( config );
                host.Subscriber.OnEvent( new XmlEvent( Queue( Item( 3, "Ignored", playing: true ) ) ) );
                config.IsEnabled = true;
                host.PluginManager.ConfigProvider.SaveConfig( config );
                // Events taken while disabled are not replayed when the plug-in is enabled again.
                host.AssertOnlySentinelPosted();
            }
        }

        [Fact]
        public void BlackList_ByBlockTypeMaskAndByUserAttribute()
        {
            // Bit 8 is no BlockType value, so a block of type 8 is never black-listed.
            var config = Enabled();
            // The mask is 9: bit 1 matches the Commercial block of item 1, so the now slot stays
            // empty; item 2 is dropped by its user attribute and item 3 becomes the next item.
            config.BlackListTypes = 1 | 8;
            using ( var host = new TestHost( config ) )
            {
                host.Send( Queue( Item( 1, "Commercial", playing: true, block_type: 1 ),
                                  Item( 2, "Marked", attribs: Attrib( "ViDiGo", "BlackList" ) ),
                                  Item( 3, "OtherBlock", block_type: 8 ) ) );

                Assert.Equal( "|OtherBlock", host.NextPostNames() );
            }
        }

        [Theory]
        [InlineData( true )]
        [InlineData( false )]
        public void NonTitleItem_ArtistAndTitleEmptyOrLeftOut( bool write_when_non_title )
        {
            var config = Enabled();
            config.BroadcastItemSerializationOptions.WriteArtistAndTitleWhenNonTitle = write_when_non_title;
            using ( var host = new TestHost( config ) )
            {
                host.Send( Queue( Item( 1, "Promo", playing: true, attribs: Attrib( "ViDiGo", "NonTitle" ) ) ) );

                var now = (JObject) host.NextPost()[0];
                // With the option on, a NonTitle item keeps Artist and Title as empty strings;
                // with it off, both properties are left out of the JSON and read as null.
                Assert.Equal( write_when_non_title ? "" : null, (string) now["Artist"] );
                Assert.Equal( write_when_non_title ? "" : null, (string) now["Title"] );
            }
        }

        [Fact]
        public void ArtistAndTitle_ReplacedFromUserAttributes_ForTheirMediaTypeOnly()
        {
            var config = Enabled();
            config.ReplacementAttributes = new List<ReplacementAttributesItem>
            {
                new ReplacementAttributesItem { Type = MediaType.Music, ArtistAttribute = "Performer", TitleAttribute = "Song" }
            };
            var attribs = Attrib( "Performer", "Real Artist" ) + Attrib( "Song", "Real Title" );
            using ( var host = new TestHost( config ) )
            {
                // Both items carry the same attributes, but only the Music item matches the one
                // replacement entry, so the Jingle keeps its own artist and title.
                host.Send( Queue( Item( 1, "Music", playing: true, attribs: attribs ), Item( 2, "Jingle", media_type: 2, attribs: attribs ) ) );

                var post = host.NextPost();
                Assert.Equal( new[] { "Real Artist", "Real Title" }, new[] { (string) post[0]["Artist"], (string) post[0]["Title"] } );
                Assert.Equal( new[] { "Jingle Artist", "Jingle" }, new[] { (string) post[1]["Artist"], (string) post[1]["Title"] } );
            }
        }

        [Fact]
        public void WriteTypeAndWriteCategoryOff_LeaveThemOut()
        {
            var config = Enabled();
            config.BroadcastItemSerializationOptions.WriteType = false;
            config.BroadcastItemSerializationOptions.WriteCategory = false;
            using ( var host = new TestHost( config ) )
            {
                host.Send( Queue( Item( 1, "Song", playing: true ) ) );

                var now = (JObject) host.NextPost()[0];
                Assert.Null( now["Type"] );
                Assert.Null( now["Category"] );
            }
        }

        [Fact]
        public void RepeatedEventAndUnchangedPacket_AreNotPostedAgain()
        {
            using ( var host = new TestHost( Enabled() ) )
            {
                var items = new[] { Item( 1, "Song", playing: true ), Item( 2, "Next" ) };
                host.Send( Queue( items ) );
                Assert.Equal( "Song|Next", host.NextPostNames() );

                // Event 2 is an exact repeat, and the missing log line shows it is dropped before
                // its header is even logged; event 3 differs in its Reason, so it is logged, but
                // its now/next packet equals the last one and nothing is posted.
                host.Send( Queue( items ) );
                host.Send( QueueWith( "<Reason>Play</Reason>", items ) );

                host.AssertOnlySentinelPosted();
                Assert.DoesNotContain( "EventId='2' | ReserveMode", host.DebugOutput );
                Assert.Contains( "EventId='3' | ReserveMode='False', Reason='Play'", host.DebugOutput );
            }
        }

        [Theory]
        [InlineData( "<ReserveMode>1</ReserveMode>" )]
        [InlineData( "<Reason>StartNext, StartHotRes</Reason>" )]
        [InlineData( "<Reason>Play, StartHotRes</Reason>" )]
        public void ReserveModeAndStartHotResReasons_AreNotPosted( string header )
        {
            using ( var host = new TestHost( Enabled() ) )
            {
                // Each header marks the event as one the plug-in must not forward: reserve mode
                // on, or a Reason that includes StartHotRes, whatever else it is listed with.
                host.Send( QueueWith( header, Item( 1, "Song", playing: true ) ) );

                host.AssertOnlySentinelPosted();
            }
        }

        [Fact]
        public void ItemWithoutElemFreqOrFileName_IsSkippedAndLogged()
        {
            using ( var host = new TestHost( Enabled() ) )
            {
                // The bare ELEM entry, the item stripped of its Freq and the item with an empty
                // file name are each skipped with their own log line, so the item after them still
                // becomes the next item.
                host.Send( Queue( Item( 1, "Song", playing: true ),
                                  "<ELEM><STATUS>waiting</STATUS></ELEM>",
                                  Item( 2, "NoFreq" ).Replace( "<Freq>25</Freq>", "" ),
                                  Item( 3, "NoFile", file_name: "" ),
                                  Item( 4, "Next" ) ) );

                Assert.Equal( "Song|Next", host.NextPostNames() );
                Assert.Contains( "'Elem' node not fount", host.DebugOutput );
                Assert.Contains( "'Freq' node not fount", host.DebugOutput );
                Assert.Contains( "'FileName' node not fount", host.DebugOutput );
            }
        }

        [Fact]
        public void Post_WaitsTheNowItemsStartPlayDelay()
        {
            // Ticks are 100 ns: the item starts playing 1.5 s after the event.
            const long event_time = 638000000000000000;
            using ( var host = new TestHost( Enabled() ) )
            {
                var stopwatch = Stopwatch.StartNew();
                host.Send( QueueWith( $"<EventLocalTime>{event_time}</EventLocalTime>",
                                      Item( 1, "Song", playing: true, extra: $"<FullSndSrcStart>{event_time + 15000000}</FullSndSrcStart>" ) ) );

                host.NextPost();
                // NextPost returns only once the post has been made, so the elapsed time includes
                // the wait until the now item starts playing.
                Assert.True( stopwatch.ElapsedMilliseconds >= 1500, $"posted after {stopwatch.ElapsedMilliseconds} ms" );
            }
        }

        [Fact]
        public void BrokenEvent_IsLoggedAndLaterEventsStillPosted()
        {
            using ( var host = new TestHost( Enabled() ) )
            {
                // The XML is cut off, so parsing fails; the event is logged under its id and the
                // plug-in keeps taking the events after it.
                host.Send( "<PlayerQueue><ELEM>" );

                host.AssertOnlySentinelPosted();
                Assert.Contains( "EventId='1' | Wrong xml", host.DebugOutput );
            }
        }

        [Fact]
        public void FailedPost_IsLogged()
        {
            var config = Enabled();
            // Nothing is expected to answer at this address, so the post fails.
            config.TargetUri = "http://127.0.0.1:1/vidigo/";
            using ( var host = new TestHost( config ) )
            {
                host.Send( Queue( Item( 1, "Song", playing: true ) ) );

                // The failure is logged on the plug-in's own thread, so the test polls the log
                // instead of asserting once.
                WaitFor( () => host.DebugOutput.Contains( "EventId='1' | Failed to post message to ViDiGo server \"http://127.0.0.1:1/vidigo/\"" ), "the post failure" );
            }
        }

        [Fact]
        public void Unsubscribe_StopsEvents_UntilSubscribedAgain()
        {
            using ( var host = new TestHost( Enabled() ) )
            {
                host.Subscriber.Unsubscribe();
                // This event arrives while the end point is unsubscribed and is never delivered,
                // even after subscribing again.
                host.Send( Queue( Item( 1, "Song", playing: true ) ) );

                host.Subscriber.Subscribe();
                host.AssertOnlySentinelPosted();
            }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Xml.Linq;

using CommonUtils.Annotations;
using CommonUtils.Extensions.Xml;
using CommonUtils.Log.Helpers;
using Solrovan;
using Solrovan.Events;
using Solrovan.Sys;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ViDiGoIntegrationBL.Config;
using ViDiGoIntegrationBL.Config.Items;
using ViDiGoIntegrationBL.Logic.Items;
using ViDiGoIntegrationBL.Utils;

namespace ViDiGoIntegrationBL.Logic
{
    public class ViDiGoPluginBrain : IDisposable
    {
        //==============================================================================
        //  Fields
        //==============================================================================

        private volatile ViDiGoPluginConfig _config;
        private int _incomingEventId;
        private readonly HttpClient _httpClient;         // to send packet to subscriber server
        private readonly D2LogStream _d2Logger;          // main logger (DJin.log)
        private readonly ViDiGoLogManager _logger;          // separated plugin logger and logging driver
        private ViDiGoCache _cache;
        private string _incomingData = String.Empty;

        private readonly ActionBlock<PlayerQueueEvent> _playerQueueEventHandlers;

        public bool IsEnabled => _config?.IsEnabled == true    // if property "IsEnabled = true" 
                                 && !string.IsNullOrWhiteSpace(_config?.TargetUri); // and uri is setUp


        //==============================================================================
        //  Constructor
        //==============================================================================

        public ViDiGoPluginBrain([NotNull] IViDiGoConfigProvider config_provider, [NotNull] D2LogStream d2_logger, [NotNull] ViDiGoLogManager logger)
        {
            _httpClient = new HttpClient();

            _d2Logger = d2_logger;
            _logger = logger;
            _cache = new ViDiGoCache(new List<PlayerElement>(), new ViDiGoPacket());
            _playerQueueEventHandlers = new ActionBlock<PlayerQueueEvent>(ProcessQueueEvent, new ExecutionDataflowBlockOptions { BoundedCapacity = 20 });

            ApplyConfig(config_provider.GetConfig());

            config_provider.ConfigChanged += (s, a) => {

                ApplyConfig(config_provider.GetConfig());

            }; // unsubscribe not needed

        }

        //==============================================================================
        //  Main functions - processing the incoming player event
        //==============================================================================

        public void OnPlayerQueueChanged([NotNull] IEvent incoming)
        {
            if (!IsEnabled)
            {
                return;
            }

            var queue_item = new PlayerQueueEvent((uint)Interlocked.Increment(ref _incomingEventId), incoming);
            
            if (_playerQueueEventHandlers.Post(queue_item))
            {
                _logger.AddMessage($"EventId='{queue_item.EventId}' | Added event to processing queue");
            }
            else
            {
                _logger.AddError($"EventId='{queue_item.EventId}' | Processing event queue overflow");
            }
        }

        private void ProcessQueueEvent(PlayerQueueEvent queue_event)
        {
            var data = queue_event.Event.SaveToXmlStr();

            // Check whether the incoming event is doubled
            if (string.Equals(_incomingData, data))
            {
                // Just skip doubled event without spam in the log
                return;
            }

            _incomingData = data;

            PlayerQueue incoming_queue;
            try
            {
                incoming_queue = ParsePlayerElements(_d2Logger, _config, XDocument.Parse(_incomingData));
            }
            catch (System.Xml.XmlException)
            {
                // Thrown out of here, it would fault the processing block and stop every later event.
                incoming_queue = null;
            }

            if (incoming_queue == null)
            {
                _logger.AddError($"EventId='{queue_event.EventId}' | Wrong xml");
                return;
            }

            
            _logger.AddMessage($"EventId='{queue_event.EventId}' | ReserveMode='{incoming_queue.ReserveMode}', Reason='{incoming_queue.Reason}'");

            #if DEBUG

                DebugLogItemsCollection(_logger, nameof(incoming_queue), incoming_queue.Elements);
                DebugLogItemsCollection(_logger, nameof(_cache.PlayingElements), _cache.PlayingElements);

            #endif


            // We need finding new playing element candidates
            var cache_playing_elements = _cache.PlayingElements; // We will remove candidate for "now playing" from this collection
            PlayerElement new_now_item = null; // Found "now playing" (can be null - It's not critical)
            PlayerElement new_next_item = null; // Found "next playing" (can be null - It's allowed)

            // There can be situation when player start (after start) or stop playing items
            // In this case incoming_queue.Elements.Count == 0 (because it's empty "HOT" Es-B collection)
            if (incoming_queue.Elements.Count > 0)
            {
                // Finding new playing item (NOW playing)
                (new_now_item, cache_playing_elements) = FindNewNowPlaying(_logger, cache_playing_elements, incoming_queue.Elements);
                // Finding new NEXT playing item from queue (will be null if not found)
                new_next_item = FindNewNextPlaying(_logger, cache_playing_elements, incoming_queue.Elements);

            }
            else
            {
                cache_playing_elements = new List<PlayerElement>();
            }

            #if DEBUG

                DebugLogItemsCollection(_logger, nameof(cache_playing_elements), cache_playing_elements);

            #endif

            // Building viDiGo packet for sending
            var packet = BuildViDiGoPacket(_logger, new_now_item, new_next_item);

            // In earlier versions packets were sent to the server if either of these elements was not in the black list.
            // e.g. "NOW=NewItem, NEXT=BlackListItem" or "NOW=BlackListItem, NEXT=NewItem".
            // With our version only positive packet(s) can be sent.

            if (!PacketIsReallyNew(_logger, _config.BroadcastItemSerializationOptions, _cache, packet))
            {
                _cache = new ViDiGoCache(cache_playing_elements, _cache.SentPacket);
                // Don't log this case, wait 2/3 sec for next(wrong) trigger event from plugin
                return;
            }

            // Rebuilding cache
            _cache = new ViDiGoCache(cache_playing_elements, packet);

            // Skip sending the packet in RESERVE mode of content loop
            if (incoming_queue.ReserveMode)
            {
                _logger.AddMessage($"EventId='{queue_event.EventId}' | Packet is really new, but skipped in reserve mode");
                return;
            }

            // If nothing is playing (happen when player autostart or stop playing), but there may be elemnt in queue
            // It expected that "_putCurrent" value > 0 for this case (see OnPlayerQueueChanged() x-player event).
            // It's make no sense for next playing (but we can post it if required in config)

            if (_startHotResReasons.Contains(incoming_queue.Reason))
            {
                _logger.AddMessage($"EventId='{queue_event.EventId}' | Packet is really new, but skipped, reason: '{incoming_queue.Reason}'");
                return;
            }
            
            // We can send packet with some delay in separate thread.
            _ = Task.Run(async () => {

                // Sending packet with some delayed (if required in config)  for NowPlaying item (derived from GAP in playlist directly)
                var now_start_play_delay_ms = packet.NowElement.StartPlayDelayMs;

                if (now_start_play_delay_ms > 0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(now_start_play_delay_ms));
                }

                await PostMessageAsync(queue_event.EventId, packet);

            });

        }

        private void ApplyConfig(ViDiGoPluginConfig config)
        {
            if (config == null)
            {
                return;
            }

            if (_config?.LogFolderPath != config.LogFolderPath)
            {
                _logger.Init(config.LogFolderPath);
            }

            if (config.IsEnabled && string.IsNullOrWhiteSpace(config.TargetUri))
            {
                _logger.AddError("ViDiGo setting error - Target URI is not set");
            }


            if (_config?.IsEnabled != config.IsEnabled)
            {
                _logger.AddMessage(config.IsEnabled ? "ViDiGo notification started by config changes" : "ViDiGo notification stopped by config changes");

            }

            _config = config;

        }

        [CanBeNull]
        private static PlayerQueue ParsePlayerElements(D2LogStream debug_log, [NotNull] ViDiGoPluginConfig config, [NotNull] XDocument queue_xml)
        {
            var root = queue_xml.Root;

            if (root == null)
            {
                // impossible case.
                return null;
            }

            long event_local_time = ParseEventLocalTime(root);

            var elems = root.Elements("ELEM").Select(x => PlayerElement.Build(x, config, event_local_time, debug_log)).Where(x => x != null).ToList();

            var reserve_mode = ParseReserveMode(root);

            var reason = ParseReason(root);

            return new PlayerQueue(elems, reserve_mode, reason);
        }

        private static long ParseEventLocalTime(XElement root)
        {
            long result = 0L;

            var event_local_time_xml = root.Elements("EventLocalTime").FirstOrDefault();

            if (event_local_time_xml != null)
            {
                result = event_local_time_xml.ToLong(0);
            }

            return result;
        }

        private static bool ParseReserveMode(XElement root)
        {
            bool result = false;

            var reserve_mode_xml = root.Elements("ReserveMode").FirstOrDefault();

            if (reserve_mode_xml != null)
            {
                result = (reserve_mode_xml.ToInt(0) == 1);
            }

            return result;
        }

        private static string ParseReason(XElement root)
        {
            string result = string.Empty;

            var reason_xml = root.Elements("Reason").FirstOrDefault();

            if (reason_xml != null)
            {
                result = reason_xml.ToString(string.Empty);
            }

            return result;
        }

        // To find new "NOW playing" item we must take item from the incoming queue (_Es-B) in witch item state = 'PLAYING'

        // Note: There can be only one element with "IsPlaying" property.
        // But in rare case we fetch update event from Es-B queue while plugin and player already change the queue,
        // So we got an pair of elements in collection where IsPlaying == true
        // That's why we must exclude elements present in cache playing items collection

        // What the aim of this complex procedure:
        // -- Moved/Inseted/Overrident clips will be placed/recalculated in the playlist correctly (timings, etc) by x-player.
        // -- ViDiGo plugin redirect/process the new x-player queue.
        // -- If new playing item was found (exclude from playlist by user with "Played items excluding mode" check-boxes - plugin sends "dummy" packet(s)


        [CanBeNull]
        private static (PlayerElement new_playing_item, List<PlayerElement> new_elements) FindNewNowPlaying(
            [NotNull] ViDiGoLogManager logger,
            [NotNull] List<PlayerElement> cache_playing_elements,
            [NotNull] ICollection<PlayerElement> elems
        )
        {
            var cache_playing_items_hashset = new HashSet<PlayerElement>(cache_playing_elements, PlayerElement.IdBlockFileNameComparer);

            var incoming_items_hashset = new HashSet<PlayerElement>(elems.Where(x => x.IsPlaying), PlayerElement.IdBlockFileNameComparer);

            if (incoming_items_hashset.Count == 0)
            {
                // Impossible case: we have incoming event from player while no one item is playing - so it will be the critical bug
                // (Actually it can be with "Force next" button, but in this case player driver will not notify about queue changes
                // and viDiGo will get actual picture after some delay  by refreshing forced (dummy) events)
                logger.AddMessage("No one playing item found");

                return (new_playing_item: null, new_elements: new List<PlayerElement>());
            }

            // Those ElementBlocks that are still present in the updated incoming queue(Es-B)
            // remain in their original form and meet the required condition of the first point
            cache_playing_items_hashset.IntersectWith(incoming_items_hashset);

            // Remove unchanged items
            incoming_items_hashset.ExceptWith(cache_playing_items_hashset);

            if (incoming_items_hashset.Count == 0)
            {
                // We have incoming event from player and one pr more item is playing,
                // but these blocks are in the black-playlist and they will not be taken into consideration even if the player is playing them.
                logger.AddMessage("No one new(!) playing item found");

                return (new_playing_item: null, new_elements: cache_playing_items_hashset.ToList());
            }

            // There can be several suitable elements (starting earliest and lying inside the common block)
            // Take one by StartTime/Runtime values
            var new_playing_item = incoming_items_hashset.OrderBy(x => x.StartTimeMs).ThenByDescending(x => x.Runtime).First();

            logger.AddMessage($"New playing item found: {new_playing_item.ToInfoString()}");

            // Add found item(s) to cache
            cache_playing_items_hashset.UnionWith(incoming_items_hashset.Where(x => x.StartTimeMs == new_playing_item.StartTimeMs));

            return (new_playing_item, cache_playing_items_hashset.ToList());
        }

        [CanBeNull]
        private static PlayerElement FindNewNextPlaying(
            [NotNull] ViDiGoLogManager logger,
            [NotNull] IEnumerable<PlayerElement> cache_playing_elements,
            [NotNull] ICollection<PlayerElement> elems
        )
        {
            var incoming_items_hashset = new HashSet<PlayerElement>(elems.Where(x => !x.InBlackList), PlayerElement.IdBlockFileNameComparer);

            incoming_items_hashset.ExceptWith(cache_playing_elements);

            if (incoming_items_hashset.Count == 0)
            {
                logger.AddMessage("No one next playing item outside the Black-list found");

                return null;
            }

            var new_next_playing_item = incoming_items_hashset.OrderBy(x => x.StartTimeMs).ThenByDescending(x => x.Runtime).First();

            logger.AddMessage($"New next playing item outside the Black-list found: {new_next_playing_item.ToInfoString()}");

            return new_next_playing_item;
        }

        [NotNull]
        private static ViDiGoPacket BuildViDiGoPacket([NotNull] ViDiGoLogManager logger, [CanBeNull] PlayerElement now_item, [CanBeNull] PlayerElement next_item)
        {
            var packet = new ViDiGoPacket();

            if (now_item == null)
            {
                if (next_item == null)
                {
                    // Both (!) blocks are inside the Black-list
                    logger.AddMessage("Nothing to send");

                    return packet; // Packet will be 2 dummy items - will be not sent to ViDiGo
                }
                else
                {
                    // There is no item in the players queue (or there is no valid "playing" item in the queue) but there is proper "next" item in queue
                    logger.AddMessage("Now playing item not found, but there is next playing candidate. Sending: dummy + next");

                    packet.NextElement = next_item;

                    return packet;
                }
            }
            else
            {
                if (now_item.InBlackList)
                {
                    if (next_item == null)
                    {
                        logger.AddMessage("Now playing item is inside the Black-list. Nothing to send");

                        return packet; // Packet will be 2 dummy items
                    }

                    logger.AddMessage("Now playing item is inside the Black-list, but there is next playing candidate. Sending: dummy + next");

                    packet.NextElement = next_item;

                    return packet;
                }
                else
                {
                    packet.NowElement = now_item;

                    if (next_item != null)
                    {
                        packet.NextElement = next_item;
                    }
                    else
                    {
                        logger.AddMessage("Next playing item not found, but there is now playing item. Sending: now + dummy");
                    }

                    return packet;
                }
            }
        }

        // Compare packet to previous cache sent packet and skip sending in case them are equal
        private static bool PacketIsReallyNew([NotNull] ViDiGoLogManager logger, BroadcastItemSerializationOptions options, [NotNull] ViDiGoCache cache, [NotNull] ViDiGoPacket packet)
        {
            // First check packet's next element only (cheap case):
            //      we know that "Next item not found", but player is playing this item
            //      It's possible when an item just started playing but is not yet present in the queue
            //      If so, the "next item" after the "now item" in the playlist will be sent.

            bool next_item_changed = !cache.SentPacket.NextElement.IsViDiGoDataEqual(packet.NextElement);

            if (next_item_changed)
            {
                // It's a really NEW packet,
                // If packet content could be equal to previous cached packet in some other case
                // It will not be handled here - NextElement in packet cache is the same with more expensive check
                return true;
            }

            // Next item exactly the same

            logger.AddMessage($"Next item in packet exactly the same next item in previous packet");

            // When playlist has no BlackList items (unforseen case: when BlackList items was removed from the playlist by user), in this case:
            // "SentPacket.NowElement" == "cache.PlayingElements[0]" == "packet.NowElement"
            // In this case - skip packet, because it's already sent.
            if (cache.SentPacket.NowElement.IsViDiGoDataEqual(packet.NowElement))
            {
                logger.AddMessage("Packet to ViDiGo skipped, because previous packet was exactly the same");

                return false;
            }

            // If all cached playing elements are inside the Black-list ...
            if (cache.PlayingElements.All(x => x.InBlackList))
            {
                return true;
            }

            // Now item not changed

            // It's EXTREMELY RARE CASE when there is new "next item" is New in packet, 
            // But now playing item still Dummy.
            // We have a chance to send packet with new next item:
            // 1) player playback paused the queue after playing item without viDiGo reaction
            // 2) ALL items in the playlist (without "Black list" items) has been replaced with other items
            // 3) some moment player started playback queue from new "NOW'PLAYING" item (which is present in prev packet as nextt item)

            // Anyway new "NextElement" here is a completely new item, which may not be fully correct (it may change after synchronization) - it does not matter

            // In most cases (99%) we skip packet, because we got dummy - but next item exactly the same

            if (packet.NowElement.IsDummy())
            {
                logger.AddMessage("Packet to ViDiGo skipped, because now item not changed (dummy) and next item in packet exactly the same");

                return false;
            }

            return true;

        }


        private async Task PostMessageAsync(uint event_id, [NotNull] ViDiGoPacket packet)
        {
            var jobj = new JObject(
                new JProperty(
                    "BroadcastItem",
                    new JArray
                    {
                        packet.NowElement.ToJObject(_config.BroadcastItemSerializationOptions),
                        packet.NextElement.ToJObject(_config.BroadcastItemSerializationOptions)
                    }
                )
            );

            var message = jobj.ToString(Formatting.Indented);

            var uri = _config.TargetUri;

            try
            {
                _logger.AddMessage($"EventId='{event_id}' | Post to server:\r\n{message}");

                var content = new StringContent(message, Encoding.UTF8, "application/json");

                using (var response = await _httpClient.PostAsync(uri, content))
                {
                    _logger.AddMessage($"EventId='{event_id}' | Server response:\r\n{response}");
                }


            }
            catch (Exception exception)
            {
                _logger.AddCustomMessage(true, $"EventId='{event_id}' | {message} \r\n Error when post to server \"{uri}\"\r\n{exception}", $"EventId='{event_id}' | Failed to post message to ViDiGo server \"{uri}\"");
            }
        }


        [Conditional("DEBUG")]
        private static void DebugLogItemsCollection([NotNull] ViDiGoLogManager logger, [NotNull] string collection_name, [NotNull] ICollection<PlayerElement> items)
        {
            var str = new StringBuilder($"{collection_name} count={items.Count}").AppendLine();

            foreach (var item in items)
            {
                str.AppendLine(item.ToInfoString());
            }

            logger.AddMessage(str.ToString());
        }

        // Internal classes

        private class PlayerQueueEvent
        {
            public uint EventId { get; }
            public IEvent Event { get; }

            public PlayerQueueEvent(uint event_id, IEvent incoming)
            {
                EventId = event_id;
                Event = incoming;

            }
        }

        private class ViDiGoPacket
        {
            public PlayerElement NowElement { get; set; } = PlayerElement.BuildDummy();
            public PlayerElement NextElement { get; set; } = PlayerElement.BuildDummy();
        }

        private class ViDiGoCache
        {
            public List<PlayerElement> PlayingElements { get; }
            public ViDiGoPacket SentPacket { get; set; }

            // We do not save Es-B queue example, because we save actual queue items IDs
            public ViDiGoCache(List<PlayerElement> playing_elements, ViDiGoPacket sent_packet)
            {
                PlayingElements = playing_elements;
                SentPacket = sent_packet;
            }
        }

        // Users simply do not understand why the plugin rejects packages from queue items composed of several fragments,
        // so let the server do this (and, for example, display the fragment if necessary)
        private static readonly HashSet<string> _startHotResReasons = new HashSet<string> { "StartNext, StartHotRes", "Play, StartHotRes" };

        //==============================================================================
        //  IDisposable implementation
        //==============================================================================

        public void Dispose()
        {
            _playerQueueEventHandlers.Complete();
            _logger?.Dispose();
            _httpClient.Dispose();
        }
    }
}

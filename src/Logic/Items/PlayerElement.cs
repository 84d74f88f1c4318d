/*
 * Turns one player node of the schedule XML into an immutable element that can be sent out as
 * JSON. Build reads the 'Elem' child and rejects nodes that lack a non-zero frame rate or a file
 * name. It returns a reduced black-list element when the block type is masked by the config or a
 * user attribute marks the element. Otherwise it gathers timing, artist, title, type and category,
 * and user attributes may replace artist and title or mark the element non-title. Identity is Id
 * plus block file name, while IsViDiGoDataEqual compares only some of the fields that are sent
 * out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CommonUtils.Annotations;
using CommonUtils.Extensions.Xml;
using CommonUtils.Helpers;
using Solrovan;
using Solrovan.AirSchedule;
using Solrovan.Sys;
using DJinUtils.D3API;
using Newtonsoft.Json.Linq;
using ViDiGoIntegrationBL.Config.Items;
using ViDiGoIntegrationBL.Logic.Utils;

namespace ViDiGoIntegrationBL.Logic.Items
{
    public class PlayerElement
    {
        #region Equality

        /// <summary>
        /// Compares by Id and block file name only, so the same schedule item read again with
        /// changed timing or status still matches.
        /// </summary>
        [NotNull]
        public static IEqualityComparer<PlayerElement> IdBlockFileNameComparer { get; } = new IdBlockFileNameEqualityComparer();

        /// <summary>
        /// Read from 'ID', falling back to -1 when it can't be read as an integer.
        /// </summary>
        private int Id { get; }

        private string BlockFileName { get; }

        #endregion
        #region Keeped properties

        public string Name { get; }

        [NotNull]
        public string Artist { get; }

        [NotNull]
        public string Title { get; }

        [CanBeNull]
        public string ReplacedArtist { get; }

        [CanBeNull]
        public string ReplacedTitle { get; }

        public int StartTimeMs { get; }

        public string Runtime { get; }

        /// <summary>
        /// Kept as a string of milliseconds because it is written straight into the JSON output.
        /// </summary>
        public string StartOffsetMs { get; }

        public MediaType Type { get; }

        public string Category { get; }

        #endregion

        /// <summary>
        /// True only when STATUS is exactly 'playing'; the comparison is case-sensitive.
        /// </summary>
        public bool IsPlaying { get; }

        public bool NonTitle { get; }

        public bool InBlackList { get; }

        /// <summary>
        /// Milliseconds from the event time to the first FullSndSrcStart; 0 when either is missing
        /// or the gap is outside 1 to 9999 ms.
        /// </summary>
        public uint StartPlayDelayMs { get; }


        /// <summary>
        /// Black-listed elements keep only id, block file name, name, status and title; timing is
        /// zeroed and artist is empty.
        /// </summary>
        private static PlayerElement BuildBlackListPlayerElement(int id, string block_file_name, string title, string name, string status)
        {
            return new PlayerElement(id, block_file_name, name, status, true, 0, string.Empty, string.Empty, 0,
                false, null, string.Empty, null, title, MediaType.UnDef, string.Empty);
        }

        private PlayerElement(int id, string block_file_name, string name, string status, bool in_black_list, int start_time_ms, string runtime,
            string start_offset_ms, uint start_play_delay_ms, bool non_title, [CanBeNull] string replaced_artist, string artist,
            [CanBeNull] string replaced_title, string title, MediaType type, string category)
        {
            Id = id;
            BlockFileName = block_file_name;
            Name = name;
            IsPlaying = status == "playing";
            InBlackList = in_black_list;
            StartTimeMs = start_time_ms;
            Runtime = runtime;
            StartOffsetMs = start_offset_ms;
            StartPlayDelayMs = start_play_delay_ms;
            NonTitle = non_title;
            ReplacedArtist = replaced_artist;
            Artist = artist;
            ReplacedTitle = replaced_title;
            Title = title;
            Type = type;
            Category = category;
        }

        /// <summary>
        /// Id 0 with an empty BlockFileName is exactly what IsDummy tests; Runtime uses the same
        /// 'hh:mm:ss' shape that GetRuntime produces.
        /// </summary>
        public static PlayerElement BuildDummy()
        {
            return new PlayerElement(0, string.Empty, string.Empty, string.Empty, false, 0, "00:00:00", string.Empty, 0, false, null, string.Empty, null, string.Empty, MediaType.UnDef, string.Empty);
        }

        public bool IsDummy()
        {
            // A parsed element without 'ID' gets Id -1 and so is not taken for a dummy, but one
            // with ID 0 and no Block file name would be.
            return Id == 0 && BlockFileName == string.Empty;
        }

        /// <summary>
        /// Returns null, after logging a warning, when 'Elem', a non-zero 'Freq' or the FONO_INFO
        /// file name is missing. Both black-list checks run before timing is parsed, so
        /// black-listed items skip that work.
        /// </summary>
        public static PlayerElement Build(XElement node_xml, ViDiGoPluginConfig config, long event_local_time, D2LogStream debug_log)
        {
            var elem_xml = node_xml.Element("Elem");
            if (elem_xml == null)
            {
                debug_log.Warning("ViDiGo: Elem parse error", $"'Elem' node not fount\r\n{node_xml}");
                return null;
            }

            var freq = elem_xml.Element("Freq").ToInt(0);
            // A zero frame rate would divide by zero in GetStartOffsetMs, so such nodes are
            // rejected here.
            if (freq == 0)
            {
                debug_log.Warning("ViDiGo: Elem parse error", $"'Freq' node not fount\r\n{elem_xml}");
                return null;
            }

            var id = GetId(elem_xml);
            var block_file_name = GetBlockFileName(node_xml);

            var file_name = elem_xml.Element("FONO_INFO")?.Element("FileName").ToString(null);
            if (string.IsNullOrEmpty(file_name))
            {
                debug_log.Warning("ViDiGo: Elem parse error", $"'FileName' node not fount\r\n{elem_xml}");
                return null;
            }

            // Example: file 'Song_(1a2b3c4d).wav' loses its extension to 'Song_(1a2b3c4d)', and
            // the postfix cut gives 'Song'.
            var element_name = CutNamePostfix(Path.GetFileNameWithoutExtension(file_name));
            var title = GetTitle(elem_xml);
            var status = GetStatus(node_xml);
            // Checked first because it needs only the Block node, not the user attributes.
            if (IsInBlockBlackListTypes(node_xml, config))
            {
                return BuildBlackListPlayerElement(id, block_file_name, title, element_name, status);
            }

            var media_type = GetElemMediaType(elem_xml);
            // A missing UserAttribs node gives an empty sequence, so the parse still runs and
            // yields no flags and no replacements.
            var user_attribs_elements = elem_xml.Element("UserAttribs")?.Elements("ELEM") ?? Enumerable.Empty<XElement>();
            var user_attribs_result = UserAttributesParseResult.Build(user_attribs_elements, media_type, config);
            if (user_attribs_result.IsInBlackList)
            {
                return BuildBlackListPlayerElement(id, block_file_name, title, element_name, status);
            }

            var start_time_ms = GetStartTimeMs(elem_xml);
            var runtime = GetRuntime(elem_xml);
            var start_offset_ms = GetStartOffsetMs(elem_xml, freq, debug_log);
            var start_play_delay_ms = GetStartPlayDelayMs(node_xml, config, event_local_time);
            var artist = GetArtist(elem_xml);
            var category = GetCategory(elem_xml);

            return new PlayerElement(id, block_file_name, element_name, status, false, start_time_ms, runtime, start_offset_ms, start_play_delay_ms, user_attribs_result.IsNonTitle,
                user_attribs_result.ReplaceArtistValue, artist, user_attribs_result.ReplaceTitleValue, title, media_type, category);
        }

        private static int GetId(XContainer elem_xml)
        {
            return elem_xml.Element("ID").ToInt(-1);
        }

        [CanBeNull]
        private static string GetBlockFileName(XContainer node_xml)
        {
            // Gives an empty string rather than null when Block or its FileName is missing, so
            // equality and IsDummy compare plain strings.
            return node_xml.Element("Block")?.Element("FileName")?.Value ?? string.Empty;
        }

        [NotNull]
        private static string GetStatus(XElement node_xml)
        {
            return node_xml.Element("STATUS")?.Value ?? string.Empty;
        }

        private static int GetStartTimeMs(XContainer elem_xml)
        {
            return elem_xml.Element("StartTime").ToInt(0);
        }

        [NotNull]
        private static string GetArtist(XContainer elem_xml)
        {
            return elem_xml.Element("FONO_INFO")?.Element("FONO_STRING_INFO")?.Element("Artist").ToString(null) ?? string.Empty;
        }

        [NotNull]
        private static string GetTitle(XContainer elem_xml)
        {
            return elem_xml.Element("FONO_INFO")?.Element("FONO_STRING_INFO")?.Element("Name").ToString(null) ?? string.Empty;
        }

        [NotNull]
        private static string GetRuntime(XContainer elem_xml)
        {
            var runtime_ms = elem_xml.Element("Runtime").ToInt(0);
            // Example: 5025000 ms is 5025 s and gives '01:23:45'; the hh format shows only the
            // hours component, so whole days are dropped.
            return TimeSpan.FromMilliseconds(runtime_ms).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
        }

        private static string GetStartOffsetMs(XContainer elem_xml, int freq, D2LogStream debug_log)
        {
            // roll-in in frames
            var roll_in = elem_xml.Element("FONO_INFO")?.Element("RollIn").ToInt(0) ?? 0;
            // A negative roll-in is logged and sent as '0'.
            if (roll_in < 0)
            {
                var warn_message = $"'RoolIn'='{roll_in}': negative value";
                debug_log.Warning("ViDiGo: Elem parse error", warn_message);
                return 0.ToString();
            }

            // millisecond
            var roll_in_ms = (int) (roll_in * 1000L / freq);

            // Example: RollIn 50 frames at Freq 25 gives 50 * 1000 / 25 = 2000 ms; the long
            // multiply keeps large frame counts from overflowing int before the division.
            return roll_in_ms.ToString();
        }

        private static MediaType GetElemMediaType(XContainer elem_xml)
        {
            var type_int = elem_xml.Element("FONO_INFO")?.Element("Type").ToInt(0) ?? 0;
            // A missing Type reads as 0 before parsing; UnDef is passed as the fallback value.
            return EnumHelper.ParseEnum(type_int, MediaType.UnDef);
        }

        [CanBeNull]
        private static string GetCategory(XContainer elem_xml)
        {
            // May be null; ToJObject writes an empty string in that case.
            return elem_xml.Element("FONO_INFO")?.Element("FONO_STRING_INFO")?.Element("Category").ToString(null);
        }

        private static bool IsInBlockBlackListTypes(XContainer node_xml, ViDiGoPluginConfig config)
        {
            // Reads -1 when Block or its Type is missing; values not defined in BlockType are
            // never black-listed, whatever the mask holds.
            var block_type = node_xml.Element("Block")?.Element("Type").ToInt(-1) ?? -1;

            if (!Enum.IsDefined(typeof(BlockType), block_type))
            {
                return false;
            }

            // A type is black-listed when it shares any bit with the mask, e.g. mask 6 and type 4
            // give 4 (black-listed), while type 1 gives 0.
            return (config.BlackListTypes & block_type) != 0;
        }

        private static uint GetStartPlayDelayMs(XContainer node_xml, [NotNull] ViDiGoPluginConfig config, long event_local_time)
        {
            // Without an event time there is nothing to measure the delay from.
            if (event_local_time == 0)
            {
                return 0;
            }

            var first_full_snd_src_start = node_xml.Elements("FullSndSrcStart").FirstOrDefault();
            // Only the first FullSndSrcStart counts; a missing or zero value means the element has
            // not started playing.
            var start_time = first_full_snd_src_start?.ToLong(0) ?? 0;

            // no play
            if (start_time == 0)
            {
                return 0;
            }

            var delay = (start_time - event_local_time) / TimeSpan.TicksPerMillisecond;
            // Example: a start 30,000,000 ticks after the event gives 3000 ms; a start at or
            // before the event, or 10 s or more after it, counts as no delay.
            if (delay <= 0 || delay >= 10_000)
            {
                return 0;
            }

            return (uint) delay;
        }

        /// <summary>
        /// Warning! Downloaded file name has a such type <File name>_(123abc45). <para/>
        /// This method cut '_(123abc45)'
        /// </summary>
        [NotNull]
        private static string CutNamePostfix([NotNull] string name)
        {
            // Only the first match is used and everything after it is cut too, e.g.
            // 'A_(abcdefgh)_B' becomes 'A'.
            var regex = new Regex(@"_\((\w{8})\)");
            var matches = regex.Matches(name);
            if (matches.Count == 0)
            {
                return name;
            }

            var index_of_postfix = matches[0].Index;
            return name.Substring(0, index_of_postfix);
        }

        [NotNull]
        public JObject ToJObject([NotNull] BroadcastItemSerializationOptions options)
        {
            // Name, Duration and MsStartOffset are always written; the other keys depend on the
            // options and the element's flags.
            var result = new JObject
            {
                ["Name"] = Name,
                ["Duration"] = Runtime,
                ["MsStartOffset"] = StartOffsetMs
            };

            // Non-title elements never expose artist or title; with this option off, both keys are
            // left out entirely.
            if (NonTitle)
            {
                if (options.WriteArtistAndTitleWhenNonTitle)
                {
                    result["Artist"] = string.Empty;
                    result["Title"] = string.Empty;
                }
            }
            else
            {
                // An attribute replacement wins over the FONO value whenever it is non-null, even
                // if it is an empty string.
                result["Artist"] = ReplacedArtist ?? Artist;
                result["Title"] = ReplacedTitle ?? Title;
            }

            if (options.WriteType)
            {
                result["Type"] = MediaElemHelper.MediaTypeToString(Type);
            }

            if (options.WriteCategory)
            {
                result["Category"] = Category ?? string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Artist, title, type and category are not compared, so elements differing only in those
        /// report equal.
        /// </summary>
        public bool IsViDiGoDataEqual([NotNull] PlayerElement element)
        {
            return element.Name == Name
                   && element.Runtime == Runtime
                   && element.StartOffsetMs == StartOffsetMs
                   && element.NonTitle == NonTitle;
        }

        public string ToInfoString()
        {
            var result = $"Id={Id}, BlockFileName={BlockFileName}, Title={Title}, Name={Name}";
            if (NonTitle)
            {
                result += " Non-title";
            }

            if (InBlackList)
            {
                result += " In Black-list";
            }

            return result;
        }

        #region Nested types

        /// <summary>
        /// Equality by Id and BlockFileName, with GetHashCode combining the same two values so
        /// equal elements hash alike.
        /// </summary>
        private sealed class IdBlockFileNameEqualityComparer : IEqualityComparer<PlayerElement>
        {
            public bool Equals(PlayerElement x, PlayerElement y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (x == null)
                {
                    return false;
                }

                if (y == null)
                {
                    return false;
                }

                // The runtime types must match exactly as well.
                if (x.GetType() != y.GetType())
                {
                    return false;
                }

                return x.Id == y.Id && x.BlockFileName == y.BlockFileName;
            }

            public int GetHashCode(PlayerElement obj)
            {
                return (obj.Id * 397) ^ (obj.BlockFileName != null ? obj.BlockFileName.GetHashCode() : 0);
            }
        }

        #endregion
    }
}

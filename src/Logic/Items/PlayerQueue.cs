/*
 * Holds one parsed snapshot of the player queue: its elements, the reserve-mode flag and the
 * reason text, which decide whether a packet gets sent.
 */
using System.Collections.Generic;
using ViDiGoIntegrationBL.Logic.Items;

namespace ViDiGoIntegrationBL.Logic.Items
{
    public class PlayerQueue
    {
        public bool ReserveMode { get; }
        public string Reason { get; }

        public List<PlayerElement> Elements { get; }

        public PlayerQueue(List<PlayerElement> elements, bool reserve_mode, string reason)
        {
            Elements = elements;
            ReserveMode = reserve_mode;
            Reason = reason;
        }
    }
}

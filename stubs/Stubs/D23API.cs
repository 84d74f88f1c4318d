// Stand-in for the host's plug-in contract for ViDiGo (D23API.ViDiGo), which no registry serves.
using System;

namespace D23API.ViDiGo
{
    public interface IViDiGoPluginManager
    {
        void ShowConfigDialog( IntPtr owner_window );
    }
}

/*
 * Connects to the event server as an endpoint and subscribes to player playback-status NOTIFY
 * events. Each event is handed to the plugin brain, which queues it for processing while the
 * plugin is enabled. The brain is built in the constructor from the plugin manager found through
 * composite import. Subscribe must be called before any events arrive, and Dispose disconnects
 * before disposing the brain.
 */
using System;
using CommonUtils.Annotations;
using CommonUtils.Log.Helpers;
using D23API.ViDiGo;
using Solrovan;
using Solrovan.Events;

namespace ViDiGoIntegrationBL.Logic
{
    public class ViDiGoXPlayerSubscriber : IEventEndPoint, IDisposable
    {
        private IEventServerConnection _eventSubscription;

        private readonly ViDiGoPluginBrain _brain;
        private readonly Solrovan.Sys.D2LogStream _debugLog;

        // Constructor
        public ViDiGoXPlayerSubscriber()
        {
            // Get plugin manager
            var plugin_manager = SolrovanEnvironment.PluginManagerImpl?.CompositeImport(typeof(IViDiGoPluginManager)) as ViDiGoPluginManager;

            // If the plugin manager can't be resolved, the brain and debug log stay null; Dispose
            // copes with the null brain through its null-conditional call.
            if (plugin_manager == null)
            {
                //ATTENTION!
                //Custom messages for the impossible situation are useless, this is not ViDiGoIntegration.bll
                return;
            }

            _debugLog = plugin_manager.DebugLog;
            _brain = new ViDiGoPluginBrain(plugin_manager.ConfigProvider, _debugLog, plugin_manager.LogManager);
        }

        public void Subscribe()
        {
            // Any earlier connection is disconnected first, so calling Subscribe again replaces
            // the connection instead of keeping two.
            if (_eventSubscription != null)
            {
                Unsubscribe();
            }

            _eventSubscription = EventManager.Connect(this, "ViDiGoPluginThread");

            _eventSubscription.Subscribe("PLAYER_PLAYBACK_STATUS", "NOTIFY", "");
        }

        public void Unsubscribe()
        {
            _eventSubscription?.Disconnect();
        }

        #region Implementation of IEventEndPoint

        /// <summary>
        /// Every event is accepted here; the subscription made in Subscribe is the only filter.
        /// </summary>
        public bool OnAcceptEvent(IEvent evt) => true;

        public IEvent OnEvent(IEvent incoming)
        {
            try
            {
                // Skipping all if disabled
                if (!_brain.IsEnabled)
                {
                    return null;
                }

                // Working only with pure 'NOTIFY' x-player's event
                _brain.OnPlayerQueueChanged(incoming);

            }
            catch (Exception exception)
            {
                // Exceptions are logged here instead of propagating to the caller of OnEvent.
                _debugLog.Error("XPlayerSubscriber: Failed to process incoming x-player event", ExceptionExpander.Expand(exception) ?? "");
            }

            return null;
        }

        public string EventEndPointName => "ViDiGoManager";

        #endregion

        //Dispose
        public void Dispose()
        {
            // Unsubscribing first stops new events from reaching the brain before its processing
            // block is completed.
            Unsubscribe();
            _brain?.Dispose();
        }
    }


}

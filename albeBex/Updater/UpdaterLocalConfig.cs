/*
 * Holds one product's updater settings, which are stored as JSON in update.txt inside the
 * product's data folder. The constructor sets the defaults, and reading and writing go through the
 * shared JSON helpers. UpdaterInterface reads these settings in Open and writes them through
 * SaveConfig.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using albeBex;
using albeBex.BaseLibrary;
using static albeBex.ClientDataTypes;

namespace albeBex.Updater
{
    //////////////////////////////////////////////////////////////////////////
    ////
    //// This data is saved in the data directory to update configuration
    ////
    //////////////////////////////////////////////////////////////////////////
    public class UpdaterLocalConfig
    {
        private const UpdateChannel defaultUpdateChannel = UpdateChannel.Release;
        
        /// <summary>
        /// Read by the polling thread, where DoNotUpdateOrCheck stops all server checks.
        /// </summary>
        public LocalUpdateState localUpdateState;                      // Is updates manual or automatic
        /// <summary>
        /// Picks the channel suffix of the polled package file name.
        /// </summary>
        public UpdateChannel updateChannel;                     // The channel to listen on
        public int updateCheckFrequencyInMS;                    // How often to check the update server.
        public int maxUpdateAttemptsPerDay;                     // Total attempts per day. Prevents looping.
        public EProducts eProduct;

        /// <summary>
        /// Defaults are the release channel, 3 attempts a day, 3,600,000 ms (one hour) between
        /// checks and automatic updating; ReadLocalConfig may replace this object with the file's
        /// contents.
        /// </summary>
        public UpdaterLocalConfig(EProducts eProduct_)
        {
            this.eProduct = eProduct_;
            this.updateChannel = UpdateChannel.Release;
            this.maxUpdateAttemptsPerDay = 3;
            this.updateCheckFrequencyInMS = 3600000;
            this.localUpdateState = LocalUpdateState.UpdateAutomatically;
        }

        /// <summary>
        /// Channel values not listed map to Release, matching the release suffix that file names
        /// fall back to.
        /// </summary>
        public string GetRemoteChannelFriendlyName()
        {
            switch (updateChannel)
            {
                case UpdateChannel.Development:
                    return "Dev";
                case UpdateChannel.PreAlpha:
                    return "PreAlpha";
                case UpdateChannel.Alpha:
                    return "Alpha";
                case UpdateChannel.SmallBeta:
                    return "SmallBeta";
                case UpdateChannel.Beta:
                    return "Beta";
                case UpdateChannel.Release:
                    return "Release";
                default:
                    return "Release";
            }
        }


        /// <summary>
        /// Delegates parsing to the shared JSON helper with the caller's log tag, passing the
        /// target by ref.
        /// </summary>
        public static bool ReadLocalConfig(string LogTag, string configFilename, ref UpdaterLocalConfig returnedConfig)
        {
            return Helpers.ReadAndParseJSONFile<UpdaterLocalConfig>(LogTag, configFilename, ref returnedConfig);
        }

        /// <summary>
        /// Writes this object as JSON through the shared helper and returns the helper's result.
        /// </summary>
        public bool SaveLocalConfig(string LogTag, String configFilename)
        {
            return Helpers.WriteObjectToJSONFile("Updater", configFilename, this);
        }
        
    }

}

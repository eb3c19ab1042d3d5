/*
 * Declares the contract between a tray or manager application and the remote service. It covers
 * local checks that read the registry or probe a named mutex, reading and writing the stored
 * configuration, and requests sent over a pipe once ManagerOpen has succeeded. Request methods
 * take a requestId that travels with the message, and notifications delivered through the
 * AppEventDelegate carry a requestId back to the caller.
 */
using static albeBex.ClientDataTypes;

namespace albeBex
{
    // this interface required to allow testing of the manager API independently of the service

    public interface IManagerAPI
    {
        void SetDebugParameters(string jsonParameters);
        bool IsRunAtCurrentUserLoginEnabled(string appKey);
        EErrorCode StartAtCurrentUserLogin(string appKey, string appFilepath, bool fEnable);
        bool IsServerRunning();
        bool IsStartServerAtBootOrLoginEnabled();
        /// <summary>
        /// Must return Success before the pipe-based methods below can send; until then they return
        /// ChannelNotOpen.
        /// </summary>
        EErrorCode ManagerOpen(AppEventDelegate eventCallbackDelegate, int callerCallbackId);
        EErrorCode ReadConfiguration(out RemoteServiceConfiguration newConfiguration);
        EErrorCode WriteConfiguration(RemoteServiceConfiguration configurationToSave);
        EErrorCode ReadVwaasDomainName(out string domainName);
        EErrorCode GetCommunicationStatus();
        EErrorCode ManagerClose();
        EErrorCode StopServer(int requestId = 0);
        EErrorCode DisconnectUser(int requestId = 0);
        EErrorCode UpdateConfiguration(RemoteServiceConfiguration configurationToSave, int requestId = 0);
        EErrorCode UpdateStoreApplication(VStoreApplication newApp, int requestId);
        EErrorCode UserSignedOut(int requestId = 0);
        EErrorCode GetInformation(bool fGetStatus, bool fGetMetrics, bool fGetCapabilities, bool fGetDiagnostics, int requestId = 0);
        EErrorCode EnableClientMetrics(bool fEnable, int requestId = 0);
        EErrorCode SendStartApplicationAPI(RemoteStartApplicationResult rsa, int requestId = 0);
    };
}

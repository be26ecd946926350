/*
 * Declares the data shapes and the operation contract for a voice-server bridge exposed to script:
 * parameter objects go into IxneviaTeamspeak methods, outcomes return through a
 * JSFunctionDescriptor callback instead of a return value, and server happenings surface as
 * events. Every member is a read-only getter, so implementers supply values and consumers only
 * read them. Most records carry a serverId, keeping data from several connections apart, as
 * getAllServersInfo and the newTab choice allow.
 */
using System;
using System.ComponentModel;

namespace ODKv2API.TeamSpeak
{
    /// <summary>
    /// Tab choices for a connect request; the names match the string values listed beside
    /// ConnectParamObject.tab.
    /// </summary>
    public enum TabBehavior
    {
        newTab,
        currentTab,
        newIfCurrentConnectedTab
    }
    /// <summary>
    /// Failure report: a success flag, an ErrorCodes value and a text message.
    /// </summary>
    public interface ErrorObject
    {
        bool success { get; }
        ErrorCodes errorCode { get; }
        string error { get; }
    }

    /// <summary>
    /// Input to init, carrying only a name.
    /// </summary>
    public interface InitParams
    {
        string name { get; }
    }

    /// <summary>
    /// Result of init, giving the active server id.
    /// </summary>
    public interface InitResult
    {
        int activeServerId { get; }
    }

    /// <summary>
    /// Bookmark entry; parentId and isFolder let bookmarks form a folder tree, and uuid matches the
    /// uuid field of ConnectByBookmarkParamObject.
    /// </summary>
    public interface BookmarkObject
    {
        string id { get; }
        string parentId { get; }
        string uuid { get; }
        string name { get; }
        Boolean isFolder { get; }

    }

    /// <summary>
    /// Channel on one server; parentId nests channels, orderAfterChannelId places one after a
    /// sibling, and clients is an int count, not a list.
    /// </summary>
    public interface ChannelObject
    {
        int channelId { get; }
        string channelName { get; }
        bool hasPassword { get; }
        bool isDefault { get; }
        string topic { get; }
        int maxClients { get; }
        int orderAfterChannelId { get; }
        int clients { get; }
        int parentId { get; }
        int serverId { get; }
        bool isSubscribed { get; }
    }

    /// <summary>
    /// Minimal id and name triple for one channel on one server.
    /// </summary>
    public interface ChannelByNameObject
    {
        int serverId { get; }
        int channelId { get; }
        string channelName { get; }
    }

    /// <summary>
    /// Client state on one server; muting is split into input, output and output-only flags besides
    /// isMuted.
    /// </summary>
    public interface ClientObject
    {
        int clientId { get; }
        int serverId { get; }
        string nickname { get; }
        string displayName { get; }
        bool isAway { get; }
        bool isInputMuted { get; }
        bool isOutputMuted { get; }
        bool isRecording { get; }
        bool isMuted { get; }
        bool isTalking { get; }
        bool isOutputonlyMuted { get; }
        bool hasInputputDevice { get; }
        bool hasInputDevice { get; }
        bool hasOutputDevice { get; }
        string awayMessage { get; }
        bool isOwnClient { get; }
    }

    /// <summary>
    /// Per-connection summary: the local client's id and name there, its current channel, and the
    /// host and port.
    /// </summary>
    public interface ServerObject
    {
        int serverId { get; }
        string nickName { get; }
        int myClientId { get; }
        string myClientName { get; }
        int channelId { get; }
        string channelName { get; }
        string host { get; }
        int port { get; }
    }

    /// <summary>
    /// Status change notice; errorCode here is a plain int, not the ErrorCodes type that
    /// ErrorObject uses, and server holds a ServerObject snapshot.
    /// </summary>
    public interface ServerStatusChangeObject
    {
        int serverId { get; }
        string status { get; }
        ServerObject server { get; }
        int errorCode { get; }
        string error { get; }
    }

    /// <summary>
    /// Connection request; password and channelPassword are separate fields, and the profile
    /// strings pick capture, playback, hotkey and sound setups.
    /// </summary>
    public interface ConnectParamObject
    {
        /// <summary>
        /// DefaultValue only records currentTab as metadata for designers and serializers; it does
        /// not set the property, so implementers must return that value themselves.
        /// </summary>
        [DefaultValue(TabBehavior.currentTab)]
        TabBehavior tab { get; } // "newTab" | "currentTab" | "newIfCurrentConnectedTab";
        string label { get; }
        string address { get; }
        string nickName { get; }
        string password { get; }
        string channel { get; }
        string channelPassword { get; }
        string captureProfile { get; }
        string playbackProfile { get; }
        string hotkeyProfile { get; }
        string soundProfile { get; }
        string userIdentity { get; }
        string oneTimeKey { get; }
        string phoneticName { get; }
    }

    /// <summary>
    /// Unlike ConnectParamObject, tab here is a plain string, so its value is not checked against
    /// TabBehavior by the type system.
    /// </summary>
    public interface ConnectByBookmarkParamObject
    {
        string tab { get; } // "newTab" | "currentTab" | "newIfCurrentConnectedTab";
        string uuid { get; }
    }

    /// <summary>
    /// Result of a connect call: the id given to the new server connection.
    /// </summary>
    public interface ConnectToServerResultParams
    {
        int serverConnectionId { get; }
    }

    public interface DisconnectFromServerParams
    {
        int serverId { get; }
    }

    public interface ChannelInfoParams
    {
        int serverId { get; }
        int channelId { get; }
    }

    /// <summary>
    /// Switch request on one server, carrying the target channel, a channel password and a client
    /// id.
    /// </summary>
    public interface SwitchChannelParams
    {
        int serverId { get; }
        int channelId { get; }
        string password { get; }
        int clientId { get; }
    }
    /// <summary>
    /// Channel creation request; parentId places the new channel under an existing one, and
    /// CreateChannelResult holds the new id.
    /// </summary>
    public interface CreateChannelParams
    {
        int serverId { get; }
        string name { get; }
        string topic { get; }
        int parentId { get; }
    }

    public interface CreateChannelResult
    {
        int channelId { get; }
    }

    public interface ClientInfoParams
    {
        int serverId { get; }
        int clientid { get; }
    }

    public interface ClientListInfoParams
    {
        int serverId { get; }
        int channelId { get; }
    }

    /// <summary>
    /// Text send request; type is a plain string rather than an enum, so its accepted values are
    /// not fixed here.
    /// </summary>
    public interface SendTextParamsObject
    {
        int serverId { get; }
        string type { get; }
        string message { get; }
        int targetId { get; }
    }
    /// <summary>
    /// Incoming text message with sender and receiver ids and names plus a target string.
    /// </summary>
    public interface TextMessageDataObject
    {
        int serverId { get; }
        int fromClientId { get; }
        string fromClientName { get; }
        int toClientId { get; }
        string toClientName { get; }
        string target { get; }
        string message { get; }
    }

    /// <summary>
    /// One shape for several kinds of client event, told apart by the type string; it holds both
    /// channelId and newChannelId, plus the executer's id and name.
    /// </summary>
    public interface ClientEventData
    {
        string type { get; }
        int clientId { get; }
        string clientName { get; }
        bool isOwnClient { get; }
        int serverId { get; }
        int channelId { get; }
        int newChannelId { get; }
        string message { get; }
        int executerClientId { get; }
        string executerClientName { get; }

    }

    /// <summary>
    /// Deletion notice with the server id and the removed channel's id, under the field name
    /// channleId.
    /// </summary>
    public interface ChannelDeletedObject
    {
        int serverId { get; }
        int channleId { get; }

    }

    /// <summary>
    /// Talk state of one client as a raw int, with isWhisper as a separate flag.
    /// </summary>
    public interface TalkStatusDataObject
    {
        int clientId { get; }
        string clientName { get; }
        bool isWhisper { get; }
        int state { get; }

    }

    /// <summary>
    /// Mute request for one client on one server; mute gives the wanted state.
    /// </summary>
    public interface MuteClientParamsObject
    {
        int serverId { get; }
        int clientId { get; }
        bool mute { get; }
    }

    /// <summary>
    /// Local device switches for one server connection, microphone and speakers set separately.
    /// </summary>
    public interface ClientDeviceStateParamsObject
    {
        int serverId { get; }
        bool muteMicrophone { get; }
        bool muteSpeakers { get; }
    }

    /// <summary>
    /// Away status for one server connection, with a message.
    /// </summary>
    public interface ClientSetAwayStatusParamsObject
    {
        int serverId { get; }
        bool isAway { get; }
        string awayMessage { get; }
    }

    /// <summary>
    /// Poke notice with the poker's client id, name and a unique id typed as int.
    /// </summary>
    public interface PokeMessageDataObject
    {
        int serverId { get; }
        int pokerClientID { get; }
        string pokerName { get; }
        int pokerUniqueId { get; }
        string message { get; }
    }
    /// <summary>
    /// Script-facing operations; each method returns void and delivers its outcome through the
    /// JSFunctionDescriptor callback, so a caller must pass one to receive any result.
    /// </summary>
    public interface IxneviaTeamspeak
    {
        void init(InitParams param, JSFunctionDescriptor callback);
        void getBookmarkList(JSFunctionDescriptor callback);
        void connectToServer(ConnectParamObject param, JSFunctionDescriptor callback);
        void connectToServerByBookmark(ConnectByBookmarkParamObject param, JSFunctionDescriptor callback);
        void disconnectFromServer(DisconnectFromServerParams param, JSFunctionDescriptor callback);
        /// <summary>
        /// getServerInfo, getChannels and getChannelIdByName take plain arguments instead of a
        /// parameter object.
        /// </summary>
        void getServerInfo(int serverId, JSFunctionDescriptor callback);
        void getAllServersInfo(JSFunctionDescriptor callback);
        void getChannelInfo(ChannelInfoParams param, JSFunctionDescriptor callback);
        void getChannels(int serverId, JSFunctionDescriptor callback);
        void createChannel(CreateChannelParams param, JSFunctionDescriptor callback);
        void switchChannel(SwitchChannelParams param, JSFunctionDescriptor callback);
        void getClientInfo(ClientInfoParams param, JSFunctionDescriptor callback);
        void getChannelIdByName(int serverId, string channelName, JSFunctionDescriptor callback);
        void getChannelClientList(ClientListInfoParams param, JSFunctionDescriptor callback);
        void sendTextMessage(SendTextParamsObject param, JSFunctionDescriptor callback);
        void muteClient(MuteClientParamsObject param, JSFunctionDescriptor callback);
        void updateClientDeviceState(ClientDeviceStateParamsObject param, JSFunctionDescriptor callback);
        void setAwayStatus(ClientSetAwayStatusParamsObject param, JSFunctionDescriptor callback);
        /// <summary>
        /// pokeClient, kickClient and banClient take uint ids while the other methods use int;
        /// banTimeInSeconds is a length of time in seconds.
        /// </summary>
        void pokeClient(uint serverId, uint clientId, string message, JSFunctionDescriptor callback);
        void kickClient(uint serverId, uint clientId, string message, bool fromChannel, JSFunctionDescriptor callback);
        void banClient(uint serverId, uint clientId, string message, uint banTimeInSeconds, JSFunctionDescriptor callback);
        /// <summary>
        /// Events use plain EventHandler, so no signature carries a typed payload; none of the data
        /// shapes above is tied to an event here.
        /// </summary>
        event EventHandler onDisconnectedFromClient;
        event EventHandler onServerStatusChange;
        event EventHandler onActiveServerChanged;
        event EventHandler onClientEvent;
        event EventHandler onClientUpdated;
        event EventHandler onChannelUpdated;
        event EventHandler onChannelCreated;
        event EventHandler onChannelDeleted;
        event EventHandler onTalkStatusChanged;
        event EventHandler onTextMessageReceived;
        event EventHandler OnClientPokedEvent;
    }

}

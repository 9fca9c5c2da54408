// Stand-in for the TeamTalk 5 .NET SDK (namespace BearWare): the records and enums the
// program uses, written from the program's own calls. The values are this stand-in's own;
// the stand-in server (stubs/TeamTalkServer) uses the same ones.
using System;
using System.Runtime.InteropServices;

namespace BearWare
{
    public enum ClientEvent
    {
        CLIENTEVENT_NONE, CLIENTEVENT_CON_SUCCESS, CLIENTEVENT_CON_FAILED, CLIENTEVENT_CON_LOST,
        CLIENTEVENT_CMD_SUCCESS, CLIENTEVENT_CMD_ERROR, CLIENTEVENT_CMD_MYSELF_LOGGEDIN,
        CLIENTEVENT_CMD_MYSELF_KICKED, CLIENTEVENT_CMD_USER_LOGGEDIN, CLIENTEVENT_CMD_USER_LOGGEDOUT,
        CLIENTEVENT_CMD_USER_JOINED, CLIENTEVENT_CMD_USER_LEFT, CLIENTEVENT_CMD_USER_TEXTMSG,
        CLIENTEVENT_CMD_FILE_NEW, CLIENTEVENT_CMD_FILE_REMOVE, CLIENTEVENT_CMD_USERACCOUNT,
        CLIENTEVENT_CMD_BANNEDUSER, CLIENTEVENT_FILETRANSFER, CLIENTEVENT_USER_AUDIOBLOCK,
    }

    public enum TTType { __NONE, __USER, __CLIENTERRORMSG, __TEXTMESSAGE, __REMOTEFILE, __USERACCOUNT, __BANNEDUSER, __FILETRANSFER }

    [Flags]
    public enum UserRight : uint
    {
        USERRIGHT_NONE = 0, USERRIGHT_MULTI_LOGIN = 1 << 0, USERRIGHT_VIEW_ALL_USERS = 1 << 1,
        USERRIGHT_CREATE_TEMPORARY_CHANNEL = 1 << 2, USERRIGHT_MODIFY_CHANNELS = 1 << 3,
        USERRIGHT_TEXTMESSAGE_BROADCAST = 1 << 4, USERRIGHT_KICK_USERS = 1 << 5, USERRIGHT_BAN_USERS = 1 << 6,
        USERRIGHT_MOVE_USERS = 1 << 7, USERRIGHT_OPERATOR_ENABLE = 1 << 8, USERRIGHT_UPLOAD_FILES = 1 << 9,
        USERRIGHT_DOWNLOAD_FILES = 1 << 10, USERRIGHT_UPDATE_SERVERPROPERTIES = 1 << 11,
        USERRIGHT_TRANSMIT_VOICE = 1 << 12, USERRIGHT_TRANSMIT_VIDEOCAPTURE = 1 << 13,
        USERRIGHT_TRANSMIT_DESKTOP = 1 << 14, USERRIGHT_TRANSMIT_DESKTOPINPUT = 1 << 15,
        USERRIGHT_TRANSMIT_MEDIAFILE_AUDIO = 1 << 16, USERRIGHT_TRANSMIT_MEDIAFILE_VIDEO = 1 << 17,
        USERRIGHT_LOCKED_NICKNAME = 1 << 18, USERRIGHT_LOCKED_STATUS = 1 << 19, USERRIGHT_RECORD_VOICE = 1 << 20,
        USERRIGHT_VIEW_HIDDEN_CHANNELS = 1 << 21, USERRIGHT_TEXTMESSAGE_USER = 1 << 22, USERRIGHT_TEXTMESSAGE_CHANNEL = 1 << 23,
    }

    [Flags]
    public enum UserType : uint { USERTYPE_NONE = 0, USERTYPE_DEFAULT = 1, USERTYPE_ADMIN = 2 }

    [Flags]
    public enum ChannelType : uint
    {
        CHANNEL_DEFAULT = 0, CHANNEL_PERMANENT = 1 << 0, CHANNEL_SOLO_TRANSMIT = 1 << 1, CHANNEL_CLASSROOM = 1 << 2,
        CHANNEL_OPERATOR_RECVONLY = 1 << 3, CHANNEL_NO_VOICEACTIVATION = 1 << 4, CHANNEL_NO_RECORDING = 1 << 5,
        CHANNEL_HIDDEN = 1 << 6,
    }

    [Flags]
    public enum StreamType : uint { STREAMTYPE_NONE = 0, STREAMTYPE_VOICE = 1 << 0, STREAMTYPE_CHANNELMSG = 1 << 1 }

    [Flags]
    public enum Subscription : uint { SUBSCRIBE_NONE = 0, SUBSCRIBE_USER_MSG = 1 << 0, SUBSCRIBE_VOICE = 1 << 2 }

    public enum TextMsgType { MSGTYPE_USER = 1, MSGTYPE_CHANNEL = 2, MSGTYPE_BROADCAST = 3 }

    public enum Codec { NO_CODEC = 0, SPEEX_CODEC = 1, SPEEX_VBR_CODEC = 2, OPUS_CODEC = 3 }

    public enum AudioFileFormat { AFF_NONE = 0, AFF_WAVE_FORMAT = 1 }

    public enum AudioPreprocessorType { NO_AUDIOPREPROCESSOR = 0, SPEEXDSP_AUDIOPREPROCESSOR = 1 }

    public enum FileTransferStatus { FILETRANSFER_CLOSED = 0, FILETRANSFER_ERROR = 1, FILETRANSFER_ACTIVE = 2, FILETRANSFER_FINISHED = 3 }

    [Flags]
    public enum BanType : uint { BANTYPE_NONE = 0, BANTYPE_CHANNEL = 1 << 0, BANTYPE_IPADDR = 1 << 1, BANTYPE_USERNAME = 1 << 2 }

    [Flags]
    public enum ServerLogEvent : uint
    {
        SERVERLOGEVENT_NONE = 0, SERVERLOGEVENT_USER_CONNECTED = 1 << 0, SERVERLOGEVENT_USER_DISCONNECTED = 1 << 1,
        SERVERLOGEVENT_USER_LOGGEDIN = 1 << 2, SERVERLOGEVENT_USER_LOGGEDOUT = 1 << 3, SERVERLOGEVENT_USER_LOGINFAILED = 1 << 4,
        SERVERLOGEVENT_USER_TIMEDOUT = 1 << 5, SERVERLOGEVENT_USER_KICKED = 1 << 6, SERVERLOGEVENT_USER_BANNED = 1 << 7,
        SERVERLOGEVENT_USER_UNBANNED = 1 << 8, SERVERLOGEVENT_USER_UPDATED = 1 << 9, SERVERLOGEVENT_USER_JOINEDCHANNEL = 1 << 10,
        SERVERLOGEVENT_USER_LEFTCHANNEL = 1 << 11, SERVERLOGEVENT_USER_MOVED = 1 << 12,
        SERVERLOGEVENT_USER_TEXTMESSAGE_PRIVATE = 1 << 13, SERVERLOGEVENT_USER_TEXTMESSAGE_CUSTOM = 1 << 14,
        SERVERLOGEVENT_USER_TEXTMESSAGE_CHANNEL = 1 << 15, SERVERLOGEVENT_USER_TEXTMESSAGE_BROADCAST = 1 << 16,
        SERVERLOGEVENT_CHANNEL_CREATED = 1 << 17, SERVERLOGEVENT_CHANNEL_UPDATED = 1 << 18, SERVERLOGEVENT_CHANNEL_REMOVED = 1 << 19,
        SERVERLOGEVENT_FILE_UPLOADED = 1 << 20, SERVERLOGEVENT_FILE_DOWNLOADED = 1 << 21, SERVERLOGEVENT_FILE_DELETED = 1 << 22,
        SERVERLOGEVENT_SERVER_UPDATED = 1 << 23, SERVERLOGEVENT_SERVER_SAVECONFIG = 1 << 24,
    }

    [Serializable]
    public struct User
    {
        public int nUserID, nChannelID;
        public string szUsername, szNickname, szIPAddress, szClientName, szStatusMsg;
        public uint uVersion;
        public UserType uUserType;
        public Subscription uLocalSubscriptions;
    }

    [Serializable]
    public struct SpeexCodec { public int nBandmode, nQuality, nTxIntervalMSec; public bool bStereoPlayback; }

    [Serializable]
    public struct SpeexVBRCodec { public int nBandmode, nQuality, nBitRate, nMaxBitRate, nTxIntervalMSec; public bool bDTX, bStereoPlayback; }

    [Serializable]
    public struct OpusCodec
    {
        public int nSampleRate, nChannels, nApplication, nComplexity, nBitRate, nTxIntervalMSec, nFrameSizeMSec;
        public bool bFEC, bDTX, bVBR, bVBRConstraint;
    }

    [Serializable]
    public struct AudioCodec { public Codec nCodec; public SpeexCodec speex; public SpeexVBRCodec speex_vbr; public OpusCodec opus; }

    [Serializable]
    public struct AudioConfig { public bool bEnableAGC; public int nGainLevel; }

    [Serializable]
    public struct Channel
    {
        public int nChannelID, nParentID, nMaxUsers;
        public string szName, szTopic, szPassword, szOpPassword;
        public bool bPassword;
        public ChannelType uChannelType;
        public long nDiskQuota;
        public AudioCodec audiocodec;
        public AudioConfig audiocfg;
        public int nTimeOutTimerVoiceMSec, nTimeOutTimerMediaFileMSec, nTransmitUsersQueueDelayMSec;
        /// <summary>128 (user id, stream kinds) pairs.</summary>
        public int[] transmitUsers;
        public int[] transmitUsersQueue;
    }

    [Serializable]
    public struct AbusePrevention { public int nCommandsLimit, nCommandsIntervalMSec; }

    [Serializable]
    public struct UserAccount
    {
        public string szUsername, szPassword, szNote, szInitChannel, szLastModified, szLastLoginTime;
        public UserType uUserType;
        public UserRight uUserRights;
        public int nAudioCodecBpsLimit;
        public int[] autoOperatorChannels;
        public AbusePrevention abusePrevent;
    }

    [Serializable]
    public struct BannedUser
    {
        public string szIPAddress, szChannelPath, szBanTime, szNickname, szUsername, szOwner;
        public BanType uBanTypes;
    }

    [Serializable]
    public struct TextMessage
    {
        public TextMsgType nMsgType;
        public int nFromUserID, nToUserID, nChannelID;
        public string szFromUsername, szMessage;
        public bool bMore;
    }

    [Serializable]
    public struct ClientErrorMsg { public int nErrorNo; public string szErrorMsg; }

    [Serializable]
    public struct RemoteFile
    {
        public int nChannelID, nFileID;
        public string szFileName, szUsername;
        public long nFileSize;
    }

    [Serializable]
    public struct FileTransfer
    {
        public FileTransferStatus nStatus;
        public int nTransferID, nChannelID;
        public string szLocalFilePath, szRemoteFileName;
        public long nFileSize, nTransferred;
        public bool bInbound;
    }

    [Serializable]
    public struct ServerProperties
    {
        public string szServerName, szMOTD, szMOTDRaw, szAccessToken, szServerVersion, szServerProtocolVersion;
        public int nMaxUsers, nMaxLoginAttempts, nMaxLoginsPerIPAddress, nLoginDelayMSec, nUserTimeout, nTcpPort, nUdpPort;
        public int nMaxVoiceTxPerSecond, nMaxVideoCaptureTxPerSecond, nMaxMediaFileTxPerSecond, nMaxDesktopTxPerSecond, nMaxTotalTxPerSecond;
        public bool bAutoSave;
        public ServerLogEvent uServerLogEvents;
    }

    public struct ClientStatistics
    {
        public long nUdpBytesSent, nUdpBytesRecv, nVoiceBytesSent, nVoiceBytesRecv;
        public int nUdpPingTimeMs, nTcpPingTimeMs;
    }

    public struct UserStatistics { public long nVoicePacketsRecv, nVoicePacketsLost; }

    public struct SoundDevice
    {
        public int nDeviceID, nMaxInputChannels, nMaxOutputChannels;
        public string szDeviceID, szDeviceName;
    }

    public struct AudioFormat { public AudioFileFormat nAudioFmt; public int nSampleRate, nChannels; }

    public struct AudioBlock
    {
        public int nStreamID, nSampleRate, nChannels, nSamples;
        public IntPtr lpRawAudio;
    }

    public struct SpeexDSP
    {
        public bool bEnableAGC, bEnableDenoise, bEnableEchoCancellation;
        public int nMaxIncDBSec;
        /// <summary>
        /// The argument is ignored, so every setting stays false or zero; the TeamTalk SDK's
        /// SpeexDSP(true) fills in its default settings instead.
        /// </summary>
        public SpeexDSP(bool defaults) : this() { }
    }

    public struct AudioPreprocessor { public AudioPreprocessorType nPreprocessor; public SpeexDSP speexdsp; }

    public struct TTMessage
    {
        public ClientEvent nClientEvent;
        public int nSource;
        public TTType ttType;
        internal object data;
        /// <summary>
        /// This returns the stored object as it is, while the SDK's DataToObject builds the record
        /// from the message's raw bytes according to ttType.
        /// </summary>
        public object DataToObject() { return data; }
    }
}

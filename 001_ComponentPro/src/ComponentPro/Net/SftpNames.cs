// The Sftp files and the SFTP engine name some types in more than one way; each name below
// stands for the one type that serves them all.
global using c_R1W = SftpSession;
global using SftpEngine = SftpSession;
global using c_W1W = ComponentPro.Net.SftpHandle;
global using c_XXW = ComponentPro.Net.SftpCheckReply;
global using SftpErrors = ComponentPro.Net.SftpCheckReply;
global using c_EVW = ComponentPro.Net.SftpAttributeFlags;
global using SftpAttributes = ComponentPro.Net.SftpAttributeFlags;
global using c_SWW = ComponentPro.Net.SftpOpenFlags;
global using SftpInputOutputOpenFlags = ComponentPro.Net.SftpOpenFlags;
global using c_UUW = ComponentPro.Net.SftpChannel;
global using c_ZYW = ComponentPro.Net.StreamingState;
global using c_GQC = ComponentPro.Net.FxpLowLevelMessage;
global using SftpPacket = ComponentPro.Net.FxpLowLevelMessage;
global using SftpCommandBuilder = ComponentPro.Net.MessageBuffer;
global using c_KZ = LogMessageType;
global using TraceEventID = LogMessageType;

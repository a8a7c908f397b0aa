/// <summary>
/// Error messages of the SFTP client.
/// </summary>
internal static class
SftpMessages
{
    public const string WrongConnectionParameters = "Wrong connection parameters. Please see parameters of other Connect methods." ;
    public const string WrongAuthenticationParameters = "Wrong authentication parameters. Please see parameters of other Authenticate methods." ;
    /// <summary>
    /// Reports a disposal that happened while work was still running, which differs from the plain
    /// disposed-object case.
    /// </summary>
    public const string DisposedDuringOperation = "Sftp object was disposed while an operation was in progress." ;
    public const string PrivateKeyOrPasswordRequired = "Either private key or password must be specified." ;
    public const string NotConnected = "Not connected to the server." ;
    public const string NotAuthenticated = "Not authenticated to the server." ;
    public const string AlreadyConnecting = "Already connecting to the server." ;
    public const string AlreadyAuthenticated = "Already authenticated to the server." ;
    public const string GssapiTargetHostRequired = "Target host name needs to be specified for GSSAPI authentication." ;
    public const string UnclassifiableError = "Unclassifiable SFTP error." ;
    public const string ConnectionClosedByServer = "The server has closed the connection." ;
    /// <summary>
    /// Used where a reply listing names should hold exactly one entry.
    /// </summary>
    public const string SingleItemNameReplyExpected = "A name reply with a single item was expected." ;
    /// <summary>
    /// Needs one format argument naming the reply, given as {0}; the two "reply" texts after this
    /// one differ only in whether that reply is unexpected or unsupported.
    /// </summary>
    public const string UnexpectedReply = "Unexpected reply {0} was received." ;
    public const string UnsupportedReply = "Unsupported reply {0} was received." ;
    public const string ReplyForUnknownRequest = "Reply for an unknown request was received." ;
    /// <summary>
    /// {0} takes the received length, so 0 gives "Message with invalid length 0 was received."
    /// </summary>
    public const string InvalidMessageLength = "Message with invalid length {0} was received." ;
    public const string NoSuchDirectory = "No such directory." ;
    public const string NoSuchFile = "No such file." ;
    /// <summary>
    /// Directs callers to GetItemInfo as the way to read one item when the server cannot give its
    /// raw listing name.
    /// </summary>
    public const string ListRawNameNotSupported = "Server doesn't support retrieving ListRawName for single file, use GetItemInfo method instead." ;
    public const string SeekBeforeBeginning = "An attempt was made to move the position before the beginning of the stream." ;
    public const string OperationNotSupported = "The requested operation is not supported." ;
    /// <summary>
    /// Reported when a directory listing arrives with a wrong byte count and cannot be corrected.
    /// </summary>
    public const string DirectoryListingWorkaroundFailed = "Cannot apply a workaround for the WS_FTP SFTPv3 bug that transmits wrong number of bytes for directory listing." ;
}

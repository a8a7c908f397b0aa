using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
#pragma warning disable 612

using ComponentPro.IO;
using ComponentPro.Diagnostics;
using System.ComponentModel;
using ComponentPro;
using System.Threading.Tasks;

namespace ComponentPro.Net
{
    /// <summary>
	/// Sftp provides secure file system access over an SSH channel.
	/// </summary>
    public partial class Sftp : FileSystem, IRemoteFileSystem, ISecureShellClient
    {
        /// <summary>
        /// Error handling related members.
        /// </summary>
        #region Error handling

        /// <summary>
        /// Occurs when the file system has encountered an error and needs to determine whether it should reconnect to the server.
        /// </summary>		
        [Description("Occurs when the file system has encountered an error and needs to determine whether it should reconnect to the server.")]
        public event EventHandler<ReconnectionErrorCheckingEventArgs> ReconnectionErrorChecking
        {
            add { hx += value; }
            remove { hx -= value; }
        }

        /// <summary>
        /// Raises the ReconnectionErrorChecking event.
        /// </summary>
        /// <param name="e">Provides data for the ReconnectionErrorChecking event.</param>
        protected internal virtual void OnReconnectionErrorChecking( ReconnectionErrorCheckingEventArgs e )
        {
			c_A.c_B( hx, this, e );
        }

        /// <summary>
        /// Occurs when the file system has encountered an error and trying to reconnect to the server.
        /// </summary>
        [Description("Occurs when the file system has encountered an error and trying to reconnect to the server.")]
        public event EventHandler<ReconnectingEventArgs> Reconnecting
        {
            add { hy += value; }
            remove { hy -= value; }
        }


        /// <summary>
        /// Raises the Reconnecting event.
        /// </summary>
        /// <param name="e">Provides data for the Reconnecting event.</param>
        protected internal virtual void OnReconnecting( ReconnectingEventArgs e )
        {
			c_A.c_B( hy, this, e );
        }

        /// <summary>
        /// Occurs when the file system encountered an error and reconnected to the server successfully.
        /// </summary>
        [Description("Occurs when the file system encountered an error and reconnected to the server successfully.")]
        public event EventHandler<ReconnectedEventArgs> Reconnected
        {
            add { hz += value; }
            remove { hz -= value; }
        }

        /// <summary>
        /// Raises the Reconnected event.
        /// </summary>
        /// <param name="e">Provides data for the Reconnected event.</param>
        protected internal virtual void OnReconnected( ReconnectedEventArgs e )
        {
			c_A.c_B( hz, this, e );
        }

        /// <summary>
        /// Determines whether a specified exception represents a fatal error.
        /// </summary> 
        /// <returns>true if the exception is considered a fatal error; false otherwise.</returns>
        public bool IsFatalError(Exception ex)
        {
            return IsFatalError( ex, null );
        }

        /// <summary>
        /// Determines whether a specified exception represents a fatal error.
        /// </summary> 
        /// <returns>true if the exception is considered a fatal error; false otherwise.</returns>
        bool IsFatalError( Exception ex, AsyncOperation asyncOp )
        {
            ReconnectionErrorCheckingEventArgs e = new ReconnectionErrorCheckingEventArgs( asyncOp, ex );
            OnReconnectionErrorChecking( e );
            // A handler's Yes or No answer decides the question outright. Only when it leaves the
            // value unset are the built-in rules below applied.
            switch ( e.ReconnectionRequired )
            {
                case OptionValue.Yes:
                    return true;
                case OptionValue.No:
                    return false;
            }
            // Lookup through inner exceptions
            while ( ex.InnerException != null )
            {
                ex = ex.InnerException;
            }
            if ( ex is SocketException )
            {
                return true;
            }
            // InvalidOperationException is treated as a lost connection only when the session is
            // gone; with a live session it is a state error that a reconnect would not mend.
            if ( ex is InvalidOperationException && c_BFL == null )
            {
                return true;
            }
            SecureShellException sshc = ex as SecureShellException;
            if ( sshc != null && sshc.IsIrreversible )
            {
                return true;
            }
            SftpException sftpe = ex as SftpException;
            if ( sftpe != null )
            {
                if ( sftpe.Status == SftpExceptionStatus.Timeout || sftpe.Status == SftpExceptionStatus.ConnectionClosed )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Indicates if an irreversible fatal error has been encountered.
        /// </summary>
        [Browsable( false )]
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        public bool EncounteredFatalError
        {
            get
            {
                return c_CYM;
            }
        }

        /// <summary>
        /// Reconnects to the server after the connection has been lost due to the network problems.
        /// </summary>
        /// <param name="ex">The exception causes the problem.</param>
        /// <param name="asyncOp">The caller operation.</param>
        void ReconnectAfterError( Exception ex, AsyncOperation asyncOp )
        {
            int reconnectionAttempts = 1;
            // The working directory is captured before reconnecting because the new session starts
            // elsewhere. Restoring it is best effort, and a failure is ignored so the reconnect
            // still counts as successful.
            string currentDirectory = c_RUW;
            while ( true )
            {
                ReconnectingEventArgs e = new ReconnectingEventArgs( asyncOp, ex, reconnectionAttempts, false, 0 );
                OnReconnecting( e );
                if ( e.Cancel )
                {
                    c_A7C( TraceEventType.Information, c_KZ.Info, "Reconnection canceled. Error: " + ex.Message );
                    // The original exception is rethrown, so the caller sees the error that caused
                    // the reconnection rather than a cancellation error.
                    throw ex;
                }
                // When we reach this point it means a network problem occurred
                c_A7C( TraceEventType.Error, c_KZ.Info, "Connection to the server has been lost" );
                int tickCount = Environment.TickCount;
                // Environment.TickCount wraps, but the subtraction stays correct across the wrap.
                // If the connection dropped within ReconnectionFailureDelay milliseconds of the
                // last connect, the method waits out the rest of that delay before reconnecting.
                if ( ( tickCount - c_VVM ) <= ReconnectionFailureDelay )
                {
                    // Connection lost immediately after connected
                    c_A7C( TraceEventType.Information, c_KZ.Info, string.Format( "Waiting for {0} seconds to reconnect...", ReconnectionFailureDelay / 1000F ) );
                    int interval;
                    // The wait polls every 50 ms and raises Reconnecting each time with the
                    // elapsed milliseconds, so a handler can show progress or cancel. Cancellation
                    // through IsCanceling only ends the wait; the check after the loop then
                    // throws.
                    while ( ( interval = ( Environment.TickCount - tickCount ) ) < ReconnectionFailureDelay )
                    {
                        if ( IsCanceling() )
                        {
                            break;
                        }
                        Thread.Sleep( 50 );
                        e = new ReconnectingEventArgs( asyncOp, ex, reconnectionAttempts, true, interval );
                        OnReconnecting( e );
                        if ( e.Cancel )
                        {
                            c_A7C( TraceEventType.Information, c_KZ.Info, "Reconnection canceled. Error: " + ex.Message );
                            throw ex;
                        }
                    }
                }
                if ( IsCanceling ( ) )
                {
                    c_A7C( TraceEventType.Information, c_KZ.Info, "Reconnection canceled. Error: " + ex.Message );
                    throw ex;
                }
                c_A7C( TraceEventType.Information, c_KZ.Info, "Trying to reconnect..." );
                // Keep this line otherwise the fields cached will remain unchanged even though we restored the connection
                c_MW( asyncOp, false );
                try
                {
                    ( ( IRemoteFileSystem )this ).Connect( ( ( IRemoteFileSystem )this ).GetConnectionParameters() );
                    ( ( IRemoteFileSystem )this ).Authenticate( ( ( IRemoteFileSystem )this ).GetAuthenticationParameters() );
                }
                catch (Exception reconnectionException)
                {
                    // We need to clear cached values because the connection has been lost.
                    c_WVM();
                    reconnectionAttempts++;
                    // reconnectionAttempts starts at 1 and is incremented before this check, so
                    // ReconnectionMaxRetries caps the total number of connect attempts. An error
                    // that is not connection related ends the retries at once.
                    if ( reconnectionAttempts > ReconnectionMaxRetries || !IsFatalError( reconnectionException, asyncOp ) )
                    {
                        // This flag is only ever set here and is exposed through
                        // EncounteredFatalError. Once set, the reconnect failure is rethrown to
                        // the caller.
                        c_CYM = true;
                        c_A7C( TraceEventType.Error, c_KZ.Info, "Reconnection fails. Error: " + reconnectionException.Message );
                        throw;
                    }
                    continue;
                }
                break;
            }
            if ( currentDirectory != null )
            {
                try
                {
                    c_GXM( currentDirectory, asyncOp );
                }
                catch
                {
                }
            }
            // Re-connection successfully completed
            ReconnectedEventArgs re = new ReconnectedEventArgs( asyncOp, ex, reconnectionAttempts );
            OnReconnected( re );
        }

        /// <summary>
        /// Synchronous wrapper of the CreateDirectory method.
        /// </summary>
        protected internal override string CreateDirectorySync( string path, ProgressFileItem item, AsyncOperation asyncOp )
        {
            string p;
            // With ReconnectionMaxRetries at 0, the call runs once and any exception propagates
            // unchanged. The same shortcut begins every wrapper below.
            if ( ReconnectionMaxRetries == 0 )
            {
                return c_HXM( path, item, asyncOp );
            }
            // Each fatal error reconnects and repeats the whole operation. There is no limit here
            // on the number of repeats; the loop ends when the operation succeeds, when an error
            // is not fatal, or when ReconnectAfterError throws.
            while ( true )
            {
                try
                {
                    p = c_HXM( path, item, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
            return p;
        }

        /// <summary>
        /// Synchronous wrapper of the SetCurrentDirectory method.
        /// </summary>
        protected internal override void SetCurrentDirectorySync( string path, AsyncOperation asyncOp )
        {
            if ( ReconnectionMaxRetries == 0 )
            {
                c_GXM( path, asyncOp );
                return;
            }
            while ( true )
            {
                try
                {
                    c_GXM( path, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
        }

        /// <summary>
        /// Synchronous wrapper of the FileExists method.
        /// </summary>
        protected internal override bool FileExistsSync( string filePath, AsyncOperation asyncOp )
        {
            bool b;
            if ( ReconnectionMaxRetries == 0 )
            {
                return c_KXM( filePath, asyncOp );
            }
            while ( true )
            {
                try
                {
                    b = c_KXM( filePath, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
            return b;
        }

        /// <summary>
        /// Synchronous wrapper of the DirectoryExists method.
        /// </summary>
        protected internal override bool DirectoryExistsSync( string path, AsyncOperation asyncOp )
        {
            bool b;
            if ( ReconnectionMaxRetries == 0 )
            {
                return c_MXM( path, asyncOp );
            }
            while ( true )
            {
                try
                {
                    b = c_MXM( path, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
            return b;
        }

        /// <summary>
        /// Synchronous wrapper of the DeleteFile method.
        /// </summary>
        protected internal override void DeleteFileSync( string path, ProgressFileItem item, AsyncOperation asyncOp )
        {
            if ( ReconnectionMaxRetries == 0 )
            {
                c_LXM( path, item, asyncOp );
                return;
            }
            while ( true )
            {
                try
                {
                    c_LXM( path, item, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                    // We don't know whether the file has been deleted or not. Need to check it to avoid excess work.
                    if ( !c_KXM( path, asyncOp ) )
                    {
                        break;     
                    }
                }
            }
        }

        /// <summary>
        /// Synchronous wrapper of the DeleteDirectory method.
        /// </summary>
        protected internal override void DeleteDirectorySync( string path, ProgressFileItem item, AsyncOperation asyncOp )
        {
            if ( ReconnectionMaxRetries == 0 )
            {
                DeleteDirectoryLowLevel( path, item, asyncOp );
                return;
            }
            while ( true )
            {
                try
                {
                    DeleteDirectoryLowLevel( path, item, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                    // We don't know whether the directory has been deleted or not. Need to check it to avoid excess work.
                    if ( !c_MXM( path, asyncOp ) )
                    {
                        break;     
                    }
                }
            }
        }

        /// <summary>
        /// Synchronous wrapper of the GetItemInfo method.
        /// </summary>
        protected internal override FileInfoBase GetItemInfoSync( string path, GetItemInfoParts parts, AsyncOperation asyncOp )
        {
            FileInfoBase info;
            if ( ReconnectionMaxRetries == 0 )
            {
                return c_OXM( path, asyncOp );
            }
            while ( true )
            {
                try
                {
                    info = c_OXM( path, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
            return info;
        }

        /// <summary>
        /// Synchronous wrapper of the GetLastWriteTime method.
        /// </summary>
        protected internal override DateTime GetLastWriteTimeSync( string path, AsyncOperation asyncOp )
        {
            DateTime lastWriteTime;
            if ( ReconnectionMaxRetries == 0 )
            {
                return c_PXM( path, asyncOp );
            }
            while ( true )
            {
                try
                {
                    lastWriteTime = c_PXM( path, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
            return lastWriteTime;
        }

        /// <summary>
        /// Synchronous wrapper of the SetLastWriteTime method.
        /// </summary>
        protected internal override void SetLastWriteTimeSync( string path, DateTime time, AsyncOperation asyncOp )
        {
            if ( ReconnectionMaxRetries == 0 )
            {
                c_QXM( path, time, asyncOp );
                return;
            }
            while ( true )
            {
                try
                {
                    c_QXM( path, time, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
        }

        /// <summary>
        /// Synchronous wrapper of the GetFileLength method.
        /// </summary>
        protected internal override long GetFileLengthSync( string path, AsyncOperation asyncOp )
        {
            long size;
            if ( ReconnectionMaxRetries == 0 )
            {
                return c_RXM( path, asyncOp );
            }
            while ( true )
            {
                try
                {
                    size = c_RXM( path, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
            return size;
        }

        /// <summary>
        /// Synchronous wrapper of the ListDirectory method.
        /// </summary>
        protected internal override FileInfoCollection ListDirectorySync( string path, string basePath, SearchCondition searchCondition, ListDirFlags flags, AsyncOperation asyncOp )
        {
            FileInfoCollection list;
            if ( ReconnectionMaxRetries == 0 )
            {
                return c_SXM( path, basePath, searchCondition, flags, asyncOp );
            }
            while ( true )
            {
                try
                {
                    list = c_SXM( path, basePath, searchCondition, flags, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
            return list;
        }

        /// <summary>
        /// Synchronous wrapper of the Rename method.
        /// </summary>
        protected internal override void RenameSync( string path, string newPath, ProgressFileItem item, AsyncOperation asyncOp )
        {
            if ( ReconnectionMaxRetries == 0 )
            {
                c_TXM( path, newPath, item, asyncOp );
                return;
            }
            while ( true )
            {
                try
                {
                    c_TXM( path, newPath, item, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
        }

        /// <summary>
        /// Synchronous wrapper of the TransferDataFromFileToStream method.
        /// </summary>
        /// <remarks>
        /// If a connection error occurs, then the task is resumed from the current position.
        /// Those data which had not been flushed are transferred again.
        /// </remarks>
        protected internal override long TransferDataFromFileToStreamSync( bool forComparison, ProgressFileItem currentProgressFileItem, Stream outputStream, AsyncOperation asyncOp )
        {
            long bytesTransferred;
            if ( ReconnectionMaxRetries == 0 )
            {
                return c_UXM( true, currentProgressFileItem, outputStream, asyncOp );
            }
            while ( true )
            {
                try
                {
                    bytesTransferred = c_UXM( true, currentProgressFileItem, outputStream, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnect to the server again.
                    // This is used to tell the server that we will cancel the current download process
                    // and after reconnecting to resume the download from the last position.
                    ReconnectAfterError( e, asyncOp );
                    // Buffered bytes are pushed out before measuring the destination length, so
                    // the measured length includes everything already written. A flush failure is
                    // ignored and the resume point is then taken from whatever reached the file.
                    if ( outputStream != null )
                    {
                        try
                        {
                            outputStream.Flush();
                        }
                        catch
                        {
                        }
                    }
                    long destOffset;
                    try
                    {
                        // The length is read through the destination's own file system, which may
                        // differ from this one. Any failure there restarts the item from its
                        // current offsets with its byte count cleared.
                        destOffset = currentProgressFileItem.DestinationFileInfo.FileSystem.GetFileLengthSync( currentProgressFileItem.DestinationFileInfo.FullName, asyncOp );
                    }
                    catch
                    {
                        // If we fail to get the destination offset then start from the beginning.
                        currentProgressFileItem.TransferStatistics.TotalBytesTransferred -= currentProgressFileItem.BytesTransferred;
                        currentProgressFileItem.BytesTransferred = 0L;
                        continue;
                    }
                    // The destination file's length is the resume point: count is how far the
                    // destination got beyond the recorded offset, e.g. recorded 1000, file now
                    // 4096, so both offsets advance by 3096 and the next attempt continues from
                    // 4096.
                    long count = destOffset - currentProgressFileItem.DestinationOffset;
                    currentProgressFileItem.DestinationOffset += count;
                    currentProgressFileItem.SourceOffset += count;
                    // Statistics first drop the bytes counted during the failed attempt and then
                    // add the bytes actually present, so the total reflects only data on the
                    // destination. With 3500 counted and 3096 present the total falls by 404.
                    currentProgressFileItem.TransferStatistics.TotalBytesTransferred += count - currentProgressFileItem.BytesTransferred;
                    // Reset per attempt so that the next failure subtracts only what the new
                    // attempt counted.
                    currentProgressFileItem.BytesTransferred = 0L;
                }
            }
            return bytesTransferred;
        }

        protected internal override long TransferDataFromStreamToFileSync( ProgressFileItem currentProgressFileItem, Stream sourceStream, AsyncOperation asyncOp )
        {
            long bytesTransferred;
            if ( ReconnectionMaxRetries == 0 )
            {
                return c_VXM( currentProgressFileItem, sourceStream, asyncOp );
            }
            while ( true )
            {
                // The stream position is captured before every attempt so a failed attempt can
                // rewind it. -1 marks a null or non-seekable stream, whose position is then never
                // touched.
                long initialSourceStreamPosition;
                if ( sourceStream != null && sourceStream.CanSeek )
                {
                    initialSourceStreamPosition = sourceStream.Position;
                }
                else
                {
                    initialSourceStreamPosition = -1;
                }
                try
                {
                    bytesTransferred = c_VXM( currentProgressFileItem, sourceStream, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnect to the server again.
                    // This is used to tell the server that we will cancel the current upload process
                    // and after reconnecting to resume the upload from the last position.
                    ReconnectAfterError( e, asyncOp );
                    long destOffset;
                    try
                    {
                        destOffset = c_RXM( currentProgressFileItem.DestinationFileInfo.FullName, asyncOp );
                    }
                    catch
                    {
                        // If we fail to get the destination offset then start from the beginning.
                        if ( initialSourceStreamPosition != -1 )
                        {
                            // Restarting after a failed length query rewinds the source to where
                            // this attempt began, so bytes read by the failed attempt are sent
                            // again.
                            sourceStream.Position = initialSourceStreamPosition;
                        }
                        currentProgressFileItem.TransferStatistics.TotalBytesTransferred -= currentProgressFileItem.BytesTransferred;
                        currentProgressFileItem.BytesTransferred = 0L;
                        continue;
                    }
                    // The upload resume point is the remote file length reported after
                    // reconnecting. The source stream is moved by the same count from where this
                    // attempt began, e.g. start 0 and remote length 8192 put the stream at 8192.
                    long count = destOffset - currentProgressFileItem.DestinationOffset;
                    if ( initialSourceStreamPosition != -1 )
                    {
                        sourceStream.Position = initialSourceStreamPosition + count;
                    }
                    currentProgressFileItem.DestinationOffset += count;
                    currentProgressFileItem.SourceOffset += count;
                    currentProgressFileItem.TransferStatistics.TotalBytesTransferred += count - currentProgressFileItem.BytesTransferred;
                    currentProgressFileItem.BytesTransferred = 0L;
                }
            }
            return bytesTransferred;
        }

        /// <summary>
        /// Synchronous wrapper of the ListName method.
        /// </summary>
        protected internal override string[] ListNameSync( string path, SearchCondition searchCondition, AsyncOperation context )
        {
            string[] items;
            if ( ReconnectionMaxRetries == 0 )
            {
                return c_PUW( path, searchCondition, context );
            }
            while ( true )
            {
                try
                {
                    items = c_PUW( path, searchCondition, context );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, context ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, context );
                }
            }
            return items;
        }

        /// <summary>
        /// Applies file attributes to a remote item, reconnecting to the server on fatal errors.
        /// </summary>
        void SetAttributesWithRetry( string full, SftpFileAttributes flags, AsyncOperation asyncOp )
        {
            if ( ReconnectionMaxRetries == 0 )
            {
                c_QUW( full, flags, asyncOp );
                return;
            }
            while ( true )
            {
                try
                {
                    c_QUW( full, flags, asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
        }

        /// <summary>
        /// Synchronous wrapper of the GetCurrentDirectory method.
        /// </summary>
        internal void GetCurrentDirectoryWithRetry( AsyncOperation asyncOp )
        {
            if ( ReconnectionMaxRetries == 0 )
            {
                c_LUW( asyncOp );
                return;
            }
            while ( true )
            {
                try
                {
                    c_LUW( asyncOp );
                    break;
                }
                catch ( Exception e )
                {
                    if ( !IsFatalError( e, asyncOp ) )
                    {
                        throw;
                    }
                    // Reconnects to the server again.
                    ReconnectAfterError( e, asyncOp );
                }
            }
        }

        protected internal override void OnTransferConfirm( TransferConfirmEventArgs e )
        {
            if ( e.Exception != null )
            {
                // Fatal errors are handled by the reconnect logic, so they are not passed on to
                // TransferConfirm handlers.
                if ( IsFatalError( e.Exception, e.AsyncOp ) )
                {
                    return;
                }
            }
            base.OnTransferConfirm( e );
        }
        #endregion

        /// <summary>
        /// Resumable download and upload of files.
        /// </summary>
        #region ResumeTransfer

        #region ResumeUpload

        /// <summary>
        /// Resumes an upload of a file from a stream, if possible. Otherwise restart the upload automatically.
        /// </summary>
        /// <param name="sourceStream">The source stream where the data is read from.</param>
        /// <param name="remotePath">The file or directory which is going to be created in the current file system.<para>You can use relative or absolute path. Path with wild characters is not allowed.</para></param>
        /// <returns>
        /// The total number of bytes transferred. If equals to 0 then the file is a zero-length file.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// <para>The specified path is not suitable for the method.</para>
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// <para>I/O Error.</para>
        /// </exception>
        /// <exception cref="ArgumentNullException"><para><i>path</i> is null.</para></exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para>The sum of <i>offset</i> and <i>length</i> is larger than the length of the file
        /// referenced by <i>localPath</i>.</para>
        /// </exception>
        /// <exception cref="FileSystemException">
        /// <para>A file system error occurred when accessing the destination file system.</para>
        /// </exception>
        public long ResumeUploadFile(Stream sourceStream, string remotePath)
        {
            if (sourceStream == null)
            {
                throw new ArgumentNullException("sourceStream");
            }
            return ResumeTransferFileToFileSystemSync( sourceStream, this, remotePath, null);
        }

        /// <summary>
        /// Resumes an upload of a file, if possible. Otherwise restart the upload automatically.
        /// </summary>
        /// <param name="localPath">The source path on the local file system.<para>You can use a full
        /// or relative path. Path with wild characters is not allowed.</para></param>
        /// <param name="remotePath">The file or directory which is going to be created in the current file system.<para>You can use relative or absolute path. Path with wild characters is not allowed.</para></param>
        /// <returns>
        /// The total number of bytes transferred. If equals to 0 then the file is a zero-length file.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// <para>The specified path is not suitable for the method.</para>
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// <para>I/O Error.</para>
        /// </exception>
        /// <exception cref="ArgumentNullException"><para><i>path</i> is null.</para></exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para>The sum of <i>offset</i> and <i>length</i> is larger than the length of the file
        /// referenced by <i>localPath</i>.</para>
        /// </exception>
        /// <exception cref="FileSystemException">
        /// <para>A file system error occurred when accessing the destination file system.</para>
        /// </exception>
        public long ResumeUploadFile(string localPath, string remotePath)
        {
            ValidatePath( remotePath, "remotePath" );
            long remoteSize;
            return ResumeTransferFileSync( new DiskFileSystem(), null, localPath, this, remotePath, out remoteSize, null );
        }

        #endregion

        #region ResumeDownload

        /// <summary>
        /// Resumes a download from the current file system to another file system, if possible. Otherwise restart the download automatically.
        /// </summary>
        /// <param name="remotePath">The source file/directory path on the current file system.<para>You can use a full
        /// or relative path. Path with wild characters *, ? is not allowed.</para></param>
        /// <param name="localPath">The path on the local file system where the file/directory will be created.<para>You can use
        /// a full or relative path. It is not considered as a path with wild characters.</para></param>
        /// <returns>
        /// The total number of bytes transferred. If equals to 0 then the file is a zero-length file.
        /// </returns>
        /// <exception cref="System.IO.IOException">
        /// <para>I/O Error.</para>
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// <para>One of the paths is not suitable for the source or destination file system.</para>
        /// </exception>
        /// <exception cref="System.ArgumentNullException"><para><i>remotePath</i> or
        /// <i>localPath</i> is null.</para></exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <para>The sum of <i>remoteOffset</i> and <i>length</i> is larger than the length of
        /// the file referenced by <i>remotePath</i>.</para>
        /// </exception>
        /// <exception cref="FileSystemException">
        /// <para>A file system error occurred when accessing the source or destination file system.</para>
        /// </exception>
        public long ResumeDownloadFile(string remotePath, string localPath)
        {
            long remoteSize;
            return ResumeDownloadFile( remotePath, localPath, out remoteSize);
        }

        /// <summary>
        /// Resumes a download from the current file system to another file system, if possible.
        /// It also returns the size of the source file in bytes.
        /// </summary>
        /// <param name="remotePath">The source file path on the current file system.<para>You can use a full
        /// or relative path. Path with wild characters * and ? is not allowed.</para></param>
        /// <param name="localPath">The path on the local file system where the file will be created.<para>You can use
        /// a full or relative path. It is not considered as a path with wild characters.</para></param>
        /// <param name="remoteSize">Returns the size of the source file in bytes.</param>
        /// <returns>
        /// The total number of bytes transferred. If equals to 0 then the file is a zero-length file.
        /// </returns>
        /// <exception cref="System.IO.IOException">
        /// <para>I/O Error.</para>
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// <para>One of the paths is not suitable for the source or destination file system.</para>
        /// </exception>
        /// <exception cref="System.ArgumentNullException"><para><i>remotePath</i> or
        /// <i>localPath</i> is null.</para></exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <para>The sum of <i>remoteOffset</i> and <i>length</i> is larger than the length of
        /// the file referenced by <i>remotePath</i>.</para>
        /// </exception>
        /// <exception cref="FileSystemException">
        /// <para>A file system error occurred when accessing the source or destination file system.</para>
        /// </exception>
        public long ResumeDownloadFile( string remotePath, string localPath, out long remoteSize)
        {
            return ResumeTransferFileSync( this, null, remotePath, new DiskFileSystem(), localPath, out remoteSize, null );
        }

        /// <summary>
        /// Occurs when an asynchronous ResumeUploadFileAsync operation completes.
        /// </summary>
        [Description( "Occurs when an asynchronous ResumeUploadFileAsync operation completes." )]
        [Browsable( false )]
        [EditorBrowsable( EditorBrowsableState.Never )]
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        public event ExtendedAsyncCompletedEventHandler<long> ResumeUploadFileCompleted
        {
            add { ia += value; }
            remove { ia -= value; }
        }

        /// <summary>
        /// Raises the ResumeUploadFileCompleted event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ExtendedAsyncCompletedEventArgs"/> instance
        /// containing the event data.</param>
        [EditorBrowsable( EditorBrowsableState.Never )]
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        [Browsable( false )]
        protected virtual void OnResumeUploadFileCompleted( object sender, ExtendedAsyncCompletedEventArgs<long> e )
        {
            ExtendedAsyncCompletedEventHandler<long> handler = ia;
            if ( handler != null )
            {
                handler( sender, e );
            }
        }

        /// <summary>
        /// Resumes an upload of a file from a stream, if possible. Otherwise restart the upload automatically.
        /// </summary>
        /// <param name="sourceStream">The source stream where the data is read from.</param>
        /// <param name="remotePath">The file or directory which is going to be created in the current file system.<para>You can use relative or absolute path. Path with wild characters is not allowed.</para></param>
        /// <param name="callback">The callback bound to the asynchronous operation.</param>
        /// <param name="userToken">An optional argument that will be passed to the method specified by
        /// the <paramref name="callback"/> parameter.</param>
        /// <exception cref="ArgumentException">
        /// <para>The specified path is not suitable for the method.</para>
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// <para>I/O Error.</para>
        /// </exception>
        /// <exception cref="ArgumentNullException"><para><i>path</i> is null.</para></exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para>The sum of <i>offset</i> and <i>length</i> is larger than the length of the file
        /// referenced by <i>localPath</i>.</para>
        /// </exception>
        /// <exception cref="FileSystemException">
        /// <para>A file system error occurred when accessing the destination file system.</para>
        /// </exception>
        public Task<long> ResumeUploadFileAsync(Stream sourceStream, string remotePath, ExtendedAsyncCompletedEventHandler<long> callback, object userToken = null)
        {
            if (sourceStream == null)
            {
                throw new ArgumentNullException("sourceStream");
            }
            ValidatePath( remotePath, "remotePath" );
            // The number selects which overload the shared asynchronous dispatcher runs: 2 for the
            // stream source, 1 for the local path.
            return c_A.c_HA<long>( this, callback, userToken, new c_D( c_P ), 2, new object[] { sourceStream, remotePath } );
        }

        /// <summary>
        /// Resumes an upload of a file from a stream, if possible. Otherwise restart the upload automatically.
        /// </summary>
        /// <param name="sourceStream">The source stream where the data is read from.</param>
        /// <param name="remotePath">The file or directory which is going to be created in the current file system.<para>You can use relative or absolute path. Path with wild characters is not allowed.</para></param>
        /// <param name="userToken">An optional argument that will be passed to the completion event.</param>
        /// <exception cref="ArgumentException">
        /// <para>The specified path is not suitable for the method.</para>
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// <para>I/O Error.</para>
        /// </exception>
        /// <exception cref="ArgumentNullException"><para><i>path</i> is null.</para></exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para>The sum of <i>offset</i> and <i>length</i> is larger than the length of the file
        /// referenced by <i>localPath</i>.</para>
        /// </exception>
        /// <exception cref="FileSystemException">
        /// <para>A file system error occurred when accessing the destination file system.</para>
        /// </exception>
        public Task<long> ResumeUploadFileAsync(Stream sourceStream, string remotePath, object userToken = null)
        {
            return ResumeUploadFileAsync( sourceStream, remotePath, OnResumeUploadFileCompleted, userToken );
        }
        /// <summary>
        /// Resumes an upload of a file, if possible. Otherwise restart the upload automatically.
        /// </summary>
        /// <param name="localPath">The source path on the local file system.<para>You can use a full
        /// or relative path. Path with wild characters is not allowed.</para></param>
        /// <param name="remotePath">The file or directory which is going to be created in the current file system.<para>You can use relative or absolute path. Path with wild characters is not allowed.</para></param>
        /// <param name="callback">The callback bound to the asynchronous operation.</param>
        /// <param name="userToken">An optional argument that will be passed to the method specified by
        /// the <paramref name="callback"/> parameter.</param>
        /// <exception cref="ArgumentException">
        /// <para>The specified path is not suitable for the method.</para>
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// <para>I/O Error.</para>
        /// </exception>
        /// <exception cref="ArgumentNullException"><para><i>path</i> is null.</para></exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para>The sum of <i>offset</i> and <i>length</i> is larger than the length of the file
        /// referenced by <i>localPath</i>.</para>
        /// </exception>
        /// <exception cref="FileSystemException">
        /// <para>A file system error occurred when accessing the destination file system.</para>
        /// </exception>
        public Task<long> ResumeUploadFileAsync(string localPath, string remotePath, ExtendedAsyncCompletedEventHandler<long> callback, object userToken = null)
        {
            ValidatePath( remotePath, "remotePath" );
            ComponentPro.IO.FileSystemPath.ValidateLocalPath( localPath, "localPath" );
            return c_A.c_HA<long>( this, callback, userToken, new c_D( c_P ), 1, new object[] { localPath, remotePath } );
        }
        /// <summary>
        /// Resumes an upload of a file, if possible. Otherwise restart the upload automatically.
        /// </summary>
        /// <param name="localPath">The source path on the local file system.<para>You can use a full
        /// or relative path. Path with wild characters is not allowed.</para></param>
        /// <param name="remotePath">The file or directory which is going to be created in the current file system.<para>You can use relative or absolute path. Path with wild characters is not allowed.</para></param>
        /// <param name="userToken">An optional argument that will be passed to the completion event.</param>
        /// <exception cref="ArgumentException">
        /// <para>The specified path is not suitable for the method.</para>
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// <para>I/O Error.</para>
        /// </exception>
        /// <exception cref="ArgumentNullException"><para><i>path</i> is null.</para></exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para>The sum of <i>offset</i> and <i>length</i> is larger than the length of the file
        /// referenced by <i>localPath</i>.</para>
        /// </exception>
        /// <exception cref="FileSystemException">
        /// <para>A file system error occurred when accessing the destination file system.</para>
        /// </exception>
        public Task<long> ResumeUploadFileAsync(string localPath, string remotePath, object userToken = null)
        {
            return ResumeUploadFileAsync( localPath, remotePath, OnResumeUploadFileCompleted, userToken );
        }
        /// <summary>
        /// Occurs when an asynchronous ResumeDownloadFileAsync operation completes.
        /// </summary>
        [Description( "Occurs when an asynchronous ResumeDownloadFileAsync operation completes." )]
        [Browsable( false )]
        [EditorBrowsable( EditorBrowsableState.Never )]
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        public event ExtendedAsyncCompletedEventHandler<long> ResumeDownloadFileCompleted
        {
            add { ib += value; }
            remove { ib -= value; }
        }

        /// <summary>
        /// Raises the ResumeDownloadFileCompleted event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ExtendedAsyncCompletedEventArgs"/> instance
        /// containing the event data.</param>
        [EditorBrowsable( EditorBrowsableState.Never )]
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        [Browsable( false )]
        protected virtual void OnResumeDownloadFileCompleted( object sender, ExtendedAsyncCompletedEventArgs<long> e )
        {
            ExtendedAsyncCompletedEventHandler<long> handler = ib;
            if ( handler != null )
            {
                handler( sender, e );
            }
        }

        #endregion

        #endregion

#region MultiPartDownload

        /// <summary>
        /// Synchronously downloads large file on multiple connections at the same time.
        /// </summary>
        /// <param name="remotePath">The large file which is going to be downloaded.</param>
        /// <param name="localPath">The local file path on the disk where the downloaded data will be saved.</param>
        /// <param name="remoteOffset">The offset to the download position on the large file.</param>
        /// <param name="localOffset">The offset to the download position on the local file.</param>
        /// <param name="length">To total size of the data which is going to be downloaded. -1 means download to the end of file.</param>
        /// <param name="parts">The number of parts and the number of connections that will be downloaded at the same time.</param>
        /// <param name="useMultipleConnections">True to use multiple connections. Some servers limit the number of connections per user account. Set this property to false to only use one connection in this case.</param>
        /// <param name="waitForCompletion">True to wait for the completion before return from the method. False to return immediately.</param>
        /// <param name="errorHandler">The multi-part download would success even if one or more connection have error. Specify this parameter to get the error details.</param>
        /// <param name="downloadCompletedEventHandler">The method which is called when the multi-part download is completed. Specify this parameter to get the runtime status of the multi-part download tasks.</param>
        /// <returns>Returns the MultiPartDownloadResult about the download if <i>waitForCompletion</i> is true.Returns null if <i>waitForCompletion</i> is false.</returns>
        public MultiPartDownloadResult MultiPartDownload( string remotePath, string localPath, long remoteOffset, long localOffset, long length, int parts, bool useMultipleConnections, bool waitForCompletion, MultiPartDownloadErrorEventHandler errorHandler, MultiPartDownloadCompletedEventHandler downloadCompletedEventHandler )
        {
            if ( parts <= 0 )
            {
                throw new ArgumentOutOfRangeException( "parts" );
            }
            // Validates path, length and offsets
            ValidateDownloadArguments( remotePath, localPath, remoteOffset, localOffset, length );
            // Turn on I/O synchronizing flag, which make all connection operations to be executed synchronously
            // instead of asynchronously to avoid multi-thread problems.
            EnsureSingleThreadAccess();
            ManualResetEvent ev = new ManualResetEvent( false );
            c_JUW cj = new c_JUW();
            cj.c_GWM = ev;
			cj.c_JWM = this;
			cj.c_MUW = useMultipleConnections;
			cj.c_HWM = GetCurrentDirectorySync(null);
			cj.c_CWM = downloadCompletedEventHandler;
			cj.c_AWM = errorHandler;
			cj.c_KWM = FileSystemTransferStatistics.c_BWK(null, this, null, remotePath, null, remoteOffset, DiskFileSystem.Default, null, localPath, null, localOffset, length);
			// Bytes available from remoteOffset to the end of the remote file, capped below by an
			// explicit length. A length of -1 means to the end.
			cj.c_LM = GetFileLengthSync( remotePath, null) - remoteOffset;
			if(length != -1 && length < cj.c_LM)
			{
				cj.c_LM = length;
			}
			// Each part gets an equal share and the last part also takes the remainder. For 1000
			// bytes in 3 parts the shares are 333, 333 and 334.
			cj.c_EQB = cj.c_LM / parts;
			cj.c_OPK = new c_KUW[parts];
            bool atLeastOneThreadStarted = false;
            for ( int i = 0; i < parts; i++ )
            {
                Stream outputStream = null;
                c_KUW partInfo = new c_KUW( cj, i, remotePath );
				cj.c_OPK[ i ] = partInfo;
                partInfo.c_QWM = remoteOffset + cj.c_EQB * i;
                bool streamOpened = false;
                while ( true )
                {
                    try
                    {
						// Every part opens its own writer on the same local file, positioned at
						// localOffset plus that part's start, so the parts fill separate regions.
						outputStream = DiskFileSystem.Default.GetStreamForWriting( DiskFileSystem.Default.CreateFileInfo (localPath, true), localOffset + cj.c_EQB * i, null);
                        streamOpened = true;
                        break;
                    }
                    catch ( Exception ex )
                    {
                        if ( outputStream != null )
                        {
                            outputStream.Close();
                        }
                        if ( errorHandler != null )
                        {
                            // Notify the user our progress and asks if we should continue
                            MultiPartDownloadErrorEventArgs ea = new MultiPartDownloadErrorEventArgs( MultiPartDownloadErrorType.Write, ex, this, i );
                            errorHandler.Invoke( ea );
                            // The error handler can ask to retry opening the stream. Without a
                            // handler, or with Retry left false, the part is recorded as failed
                            // and gets no thread.
                            if ( ea.Retry )
                            {
                                continue;
                            }
                        }
                        partInfo.c_DB = ex;
                        cj.c_EWM = true;
						cj.c_FWM++;
                        break;
                    }
                }
                if ( !streamOpened )
                {
                    continue;
                }
                partInfo.c_RWM = outputStream;
                if ( i == parts - 1 )
                {
					partInfo.c_LM = cj.c_LM - cj.c_EQB * ( parts - 1 );
                }
                else
                {
					partInfo.c_LM = cj.c_EQB;
                }
                Thread thread = new Thread( new ThreadStart( partInfo.c_BSB ) );
                thread.Start();
                atLeastOneThreadStarted = true;
            }
            // Once any part thread has started, completion is reported through the part threads
            // and the event. The result below is built only when no part could start.
            if ( atLeastOneThreadStarted )
            {
                if ( waitForCompletion )
                {
                    // This blocks until the event is signaled. If none of the part threads sets
                    // it, this call never returns.
                    ev.WaitOne();
					return cj.c_B1E;
                }
                else
                {
                    return null;
                }
            }
            Exception[] exceptions = new Exception[ parts ];
            for ( int i = 0; i < parts; i++ )
            {
				c_KUW partInfo = cj.c_OPK[ i ];
				exceptions[ i ] = partInfo.c_DB;
            }
            // No part ran, so the result reports zero bytes together with each part's exception.
            // Parts without an error have a null entry.
            MultiPartDownloadResult ret = new MultiPartDownloadResult( 0L, exceptions );
            if ( downloadCompletedEventHandler != null )
            {
                downloadCompletedEventHandler( ret );
            }
            return ret;
        }
#endregion
    }
}

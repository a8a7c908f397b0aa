/*
 * Provides the SFTP client's asynchronous operations: authentication by password, private key
 * (object, file or stream), keyboard-interactive prompts and GSS-API credentials, plus connect,
 * disconnect and reuse of an existing secure shell connection. It also provides the events that
 * report completion, banners, host keys, prompts, password changes, commands and state changes.
 * Most operations check their arguments on the calling thread, then pass the callback, user state,
 * c_P, an operation code and an argument array to c_A.c_HA, whose Task they return. Overloads
 * without a callback route completion to the matching protected On...Completed method.
 * EnsureFileSystem sets the c_V5M flag, and FinishTransfer reads it to decide whether to
 * disconnect when LoopsTotal reaches zero.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ComponentPro.Diagnostics;
using ComponentPro.IO;

// Disable the warning of missing XML comment.
#pragma warning disable 1591

namespace ComponentPro.Net
{
	/// <summary>
	/// The SFTP client.
	/// </summary>
	/// <remarks>
	/// <para>
	/// SFTP is a new Internet standard to access file system over an SSH channel. For more information, please refer to the <ext>SSH File Transfer Protocol</ext> Internet-Draft.
	/// </para>
	/// </remarks>
	public partial class Sftp : FileSystem, ISecureShellClient
	{
		#region Public Methods

		/// <summary>
		/// <para>
		/// Authenticates the user to the server asynchronously by Generic Security Service API (GSSAPI or GSS-API).
		/// </para>
		/// </summary>
		/// <param name="credentials">The GSS-API credentials.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// <para>
		/// This method will validate the user's credentials on the server. If <see cref="SecureShellGssApiCredentials.UserName">UserName</see> and <see cref="SecureShellGssApiCredentials.Password">Password</see> are set in the GSS-API credentials, they will be sent to the server, then GSSAPI exchange will be performed. Otherwise GSSAPI exchange will be performed immediately.
		/// </para>
		/// <para>
		/// The GSS-API credentials store acquired credentials and the context. You can query the <see cref="SecureShellGssApiCredentials.Id">Id</see> property to check whether the credentials contain valid credentials acquired from the first GSSAPI exchange.
		/// </para>
		/// <para>
		/// You can reuse the GSS-API credentials to authenticate another user if all of the following conditions are satisfied:
		/// <list type="bullet">
		/// <item>The GSS-API credentials are still valid.</item>
		/// <item><see cref="SecureShellGssApiCredentials.ReuseCredentialsAcrossAuthentications">ReuseCredentialsAcrossAuthentications</see> of GSS-API credentials is set to <b>True</b>.</item>
		/// <item>The new user name should match the one used to acquire credentials.</item>
		/// </list>
		/// </para>
		/// </remarks>
		/// <example> 
		/// The following example shows how to use GSS-API to authenticate to the server synchronously.
		/// <code>
		/// // VB.NET
		/// Dim ssh As New ComponentPro.Net.Sftp
		///
		/// Try
		///     ' connect to server
		///     ssh.Connect("server", 22)
		///
		///     ' authenticate
		///     Dim credentials As New SecureShellGssApiCredentials()
		///     credentials.UserName = "user"
		///     credentials.Password = "password"
		///
		///     ssh.Authenticate(credentials)
		/// Catch ex As Exception
		/// End Try
		/// 
		/// // C#
		/// Sftp ssh=new Sftp();
		/// 
		/// try
		/// {
		///     // connect to server 
		///     ssh.Connect("server",22);
		///  
		///     // authenticate
		///     SecureShellGssApiCredentials credentials=new SecureShellGssApiCredentials();
		///     credentials.UserName="user";
		///     credentials.Password="password";
		///		
		///     ssh.Authenticate(credentials);
		/// }
		/// catch(Exception ex) 
		/// {
		/// }
		/// </code>
		/// </example>
		public Task AuthenticateAsync(SecureShellGssApiCredentials credentials, object userState = null)
		{
			// Passes OnAuthenticateCompleted as the callback, so a caller that supplies no
			// delegate learns of completion through that method. Any checks on the credentials
			// happen in the overload this call reaches.
			return AuthenticateAsync(credentials, OnAuthenticateCompleted, userState);
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by keyboard-interactive method asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password.</param>
		/// <param name="keyboardInteractiveAuthenticationHandler">The handler to receive keyboard-interactive request.</param>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method will authenticate the user by keyboard-interactive method.
		/// </remarks>
		public Task AuthenticateAsync(string userName, string password, KeyboardInteractiveAuthenticationEventHandler keyboardInteractiveAuthenticationHandler, 
			AsyncCompletedEventHandler callback, object userState = null)
		{
			// User name checks run synchronously, before any Task exists. A null name throws
			// ArgumentNullException and "" throws ArgumentException, so the caller sees the error
			// directly and never through the callback or the returned Task.
			if (userName == null)
				throw new ArgumentNullException(nameof(userName));
			else if (userName.Length == 0)
				throw new ArgumentException("Argument cannot be empty.", nameof(userName));
			// A handler is required. Unlike the password/private key overloads, the password may
			// be null here, so ("user", null, handler, cb) passes every check.
			if (keyboardInteractiveAuthenticationHandler == null)
				throw new ArgumentNullException(nameof(keyboardInteractiveAuthenticationHandler));
			// Code 6 is shared by every authentication overload, with a four-slot array ordered
			// user name, password, private key, keyboard-interactive handler. This request fills
			// the password and handler slots and leaves the key slot null. A new overload must
			// keep the same slot order.
			return c_A.c_HA(this, callback, userState, c_P, 6,
				new object[] { userName, password, null, keyboardInteractiveAuthenticationHandler });
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by keyboard-interactive method asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password.</param>
		/// <param name="keyboardInteractiveAuthenticationHandler">The handler to receive keyboard-interactive request.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method will authenticate the user by keyboard-interactive method.
		/// <para>
		/// This call is the same as AuthenticateAsync(userName, password, keyboardInteractiveAuthenticationHandler, new AsyncCompletedEventHandler(OnAuthenticateCompleted), userState)
		/// </para>
		/// </remarks>
		public Task AuthenticateAsync(string userName, string password, KeyboardInteractiveAuthenticationEventHandler keyboardInteractiveAuthenticationHandler, object userState = null) 
		{
			// Only forwards. All validation, including the required handler, happens in the
			// overload above, so this wrapper throws the same exceptions.
			return AuthenticateAsync(userName, password, keyboardInteractiveAuthenticationHandler, OnAuthenticateCompleted, userState);
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by keyboard-interactive method asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="keyboardInteractiveAuthenticationHandler">The handler to receive keyboard-interactive request.</param>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method will authenticate the user by keyboard-interactive method.
		/// </remarks>
		public Task AuthenticateAsync(string userName, KeyboardInteractiveAuthenticationEventHandler keyboardInteractiveAuthenticationHandler, AsyncCompletedEventHandler callback, object userState = null)
		{
			// The cast sends the call to the keyboard-interactive overload that takes a password.
			// The request therefore carries a null password slot next to the handler.
			return AuthenticateAsync(userName, (string)null, keyboardInteractiveAuthenticationHandler, callback, userState);
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by keyboard-interactive method asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="keyboardInteractiveAuthenticationHandler">The handler to receive keyboard-interactive request.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method will authenticate the user by keyboard-interactive method.
		/// <para>
		/// This call is the same as AuthenticateAsync(userName, keyboardInteractiveAuthenticationHandler, new AsyncCompletedEventHandler(OnAuthenticateCompleted), userState)
		/// </para>
		/// </remarks>
		public Task AuthenticateAsync(string userName, KeyboardInteractiveAuthenticationEventHandler keyboardInteractiveAuthenticationHandler, object userState = null)
		{
			// Adds only the default completion route. The chain is this wrapper, then the callback
			// overload, then the password-taking overload, which runs the user name and handler
			// checks.
			return AuthenticateAsync(userName, keyboardInteractiveAuthenticationHandler, OnAuthenticateCompleted, userState);
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by public key asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password.</param>
		/// <param name="privateKey">The private key.</param>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// <para><b>Authentication by public key</b></para>
		/// <para>
		/// If the private key is encrypted, you have to pass the correct passphrase to it. Once you pass a password, any command may prompt you to input password again. You can use <see cref="TerminalServices"/> object to pass a fixed password for these commands by setting <see cref="TerminalServices.Password"/> property to valid value in advance. Once you set the password in the TerminalServices, future commands will not prompt you to input password again.
		/// </para>
		/// <para><b>Authentication by password</b></para>
		/// <para>
		/// This method will authenticate the user by password.
		/// </para>
		/// <para>
		/// When public key is available, authentication by public key will be tried first. If it fails, authentication by password will be tried.
		/// </para>
		/// </remarks>
		public Task AuthenticateAsync(string userName, string password, SecureShellPrivateKey privateKey, AsyncCompletedEventHandler callback, object userState = null)
		{
			// The same user name rule as the other overloads applies. Null and empty names are
			// refused before either credential is looked at.
			if (userName == null)
				throw new ArgumentNullException(nameof(userName));
			else if (userName.Length == 0)
				throw new ArgumentException("Argument cannot be empty.", nameof(userName));
			// At least one credential must be non-null. For example, ("u", "", null, cb) passes
			// because an empty password is still non-null, while ("u", null, null, cb) throws.
			// When both are present, the remarks say the key is tried first.
			if (password == null && privateKey == null)
				throw new ArgumentException("Either private key or password must be specified.");
			// The key-based request uses code 6 like the others. The handler slot stays null,
			// which separates it from the keyboard-interactive form in the same array layout.
			return c_A.c_HA(this, callback, userState, c_P, 6,
				new object[] { userName, password, privateKey, null });
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by public key asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password.</param>
		/// <param name="privateKey">The private key.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// <para><b>Authentication by public key</b></para>
		/// <para>
		/// If the private key is encrypted, you have to pass the correct passphrase to it. Once you pass a password, any command may prompt you to input password again. You can use <see cref="TerminalServices"/> object to pass a fixed password for these commands by setting <see cref="TerminalServices.Password"/> property to valid value in advance. Once you set the password in the TerminalServices, future commands will not prompt you to input password again.
		/// </para>
		/// <para><b>Authentication by password</b></para>
		/// <para>
		/// This method will authenticate the user by password.
		/// </para>
		/// <para>
		/// When public key is available, authentication by public key will be tried first. If it fails, authentication by password will be tried.
		/// </para>
		/// <para>
		/// This call is the same as AuthenticateAsync(userName, password, privateKey, new AsyncCompletedEventHandler(OnAuthenticateCompleted), userState)
		/// </para>
		/// </remarks>
		public Task AuthenticateAsync(string userName, string password, SecureShellPrivateKey privateKey, object userState = null) 
		{
			// Forwards with OnAuthenticateCompleted as the callback. The "password or key" check
			// above still applies, so two nulls throw here as well.
			return AuthenticateAsync(userName, password, privateKey, OnAuthenticateCompleted, userState);
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by public key asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="privateKey">The private key.</param>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method will authenticate the user by public key. If the private key is encrypted, you have to pass the correct passphrase to it.
		/// </remarks>
		public Task AuthenticateAsync(string userName, SecureShellPrivateKey privateKey, AsyncCompletedEventHandler callback, object userState = null)
		{
			// Only the key is checked in this overload. The user name goes into slot 0 of the
			// request exactly as given.
			if (privateKey == null)
				throw new ArgumentNullException(nameof(privateKey));
			// Password and handler slots are both null, so the request carries only the user name
			// and the key. An encrypted key's passphrase must already be inside the
			// SecureShellPrivateKey object.
			return c_A.c_HA(this, callback, userState, c_P, 6,
				new object[] { userName, null, privateKey, null });
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by public key asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="privateKey">The private key.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method will authenticate the user by public key. If the private key is encrypted, you have to pass the correct passphrase to it.
		/// <para>
		/// This call is the same as AuthenticateAsync(userName, privateKey, new AsyncCompletedEventHandler(OnAuthenticateCompleted), userState)
		/// </para>
		/// </remarks>
		public Task AuthenticateAsync(string userName, SecureShellPrivateKey privateKey, object userState = null)
		{
			// A thin wrapper. The ArgumentNullException for a missing key comes from the callback
			// overload it calls.
			return AuthenticateAsync(userName, privateKey, OnAuthenticateCompleted, userState);
		}

		/// <summary>
		/// <para>
		///  Authenticates the user to the server by public key or password asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password. If no password is to be passed, specify null or an empty string in this argument.</param>
		/// <param name="privateKeyFilePath">The path to private key file. If no private key is to be passed, specify null or an empty string in this argument.</param>
		/// <param name="passphrase">The passphrase for the private key. You can specify the correct passphrase here or use TerminalServices object to pass a fixed password. If the private key is not encrypted, you can specify a null or an empty string here.</param>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// <para><b>Authentication by public key</b></para>
		/// <para>
		/// If the private key is encrypted, you have to pass the correct passphrase to it. Once you pass a password, any command may prompt you to input password again. You can use <see cref="TerminalServices"/> object to pass a fixed password for these commands by setting the property TerminalServices.Password to valid value in advance. When the password is set in the TerminalServices, the future commands will not prompt you to input password again.
		/// </para>
		/// <para><b>Authentication by password</b></para>
		/// <para>
		/// This method will authenticate the user by password.
		/// </para>
		/// <para>
		/// When public key is available, authentication by public key will be tried first. If it fails, authentication by password will be tried.
		/// </para>
		/// </remarks>
		public Task AuthenticateAsync(string userName, string password, string privateKeyFilePath, string passphrase, AsyncCompletedEventHandler callback, object userState = null)
		{
			// The user name is checked here and checked again in the overload this call reaches.
			// The check happens here first, so a bad name throws before any key file is opened.
			if (userName == null)
				throw new ArgumentNullException(nameof(userName));
			else if (userName.Length == 0)
				throw new ArgumentException("Argument cannot be empty.", nameof(userName));
			// Decides from the path, not the key, whether credentials exist. For example, ("u",
			// null, "id_rsa", null, cb) passes. With a null path, the later key check in the
			// target overload then depends only on the password.
			if (password == null && privateKeyFilePath == null)
				throw new ArgumentException("Either private key or password must be specified.");
			// The key object is built from the path and passphrase on the calling thread, before
			// the asynchronous request starts. Any exception from its constructor therefore
			// reaches the caller synchronously. A null path sends a null key, so only the password
			// is used.
			return AuthenticateAsync(userName, password, (privateKeyFilePath != null) ? new SecureShellPrivateKey(privateKeyFilePath, passphrase) : null, callback, userState);
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by public key with password asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password. If no password is to be passed, specify null or an empty string in this argument.</param>
		/// <param name="privateKeyFilePath">The path to private key file. If no private key is to be passed, specify null or an empty string in this argument.</param>
		/// <param name="passphrase">The passphrase for the private key. You can specify the correct passphrase here or use TerminalServices object to pass a fixed password. If the private key is not encrypted, you can specify a null or an empty string here.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// <para><b>Authentication by public key</b></para>
		/// <para>
		/// If the private key is encrypted, you have to pass the correct passphrase to it. Once you pass a password, any command may prompt you to input password again. You can use <see cref="TerminalServices"/> object to pass a fixed password for these commands by setting the property TerminalServices.Password to valid value in advance. When the password is set in the TerminalServices, the future commands will not prompt you to input password again.
		/// </para>
		/// <para><b>Authentication by password</b></para>
		/// <para>
		/// This method will authenticate the user by password.
		/// </para>
		/// <para>
		/// When public key is available, authentication by public key will be tried first. If it fails, authentication by password will be tried.
		/// </para>
		/// <para>
		/// This call is the same as AuthenticateAsync(userName, password, privateKeyFilePath, passphrase, new AsyncCompletedEventHandler(OnAuthenticateCompleted), userState)
		/// </para>
		/// </remarks>
		public Task AuthenticateAsync(string userName, string password, string privateKeyFilePath, string passphrase, object userState = null)
		{
			// Forwards the file-path form with the default completion handler. The user name,
			// credential and key-construction behaviour all come from the overload above.
			return AuthenticateAsync(userName, password, privateKeyFilePath, passphrase, OnAuthenticateCompleted, userState);
		}

		/// <summary>
		///  Authenticates the user to the server by public key or password asynchronously.
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password. If no password is to be passed, specify null or an empty string in this argument.</param>
		/// <param name="privateKeyStream">The stream that contains private key. If no private key is to be passed, specify null or an empty string in this argument.</param>
		/// <param name="passphrase">The passphrase for the private key. You can specify the correct passphrase here or use TerminalServices object to pass a fixed password. If the private key is not encrypted, you can specify a null or an empty string here.</param>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// <para><b>Authentication by public key</b></para>
		/// <para>
		/// If the private key is encrypted, you have to pass the correct passphrase to it. Once you pass a password, any command may prompt you to input password again. You can use <see cref="TerminalServices"/> object to pass a fixed password for these commands by setting the property TerminalServices.Password to valid value in advance. When the password is set in the TerminalServices, the future commands will not prompt you to input password again.
		/// </para>
		/// <para><b>Authentication by password</b></para>
		/// <para>
		/// This method will authenticate the user by password.
		/// </para>
		/// <para>
		/// When public key is available, authentication by public key will be tried first. If it fails, authentication by password will be tried.
		/// </para>
		/// </remarks>
		public Task AuthenticateAsync(string userName, string password, Stream privateKeyStream, string passphrase, AsyncCompletedEventHandler callback, object userState = null)
		{
			// Same early user name check as the file-path form. It runs before the stream is
			// handed to a key constructor.
			if (userName == null)
				throw new ArgumentNullException(nameof(userName));
			else if (userName.Length == 0)
				throw new ArgumentException("Argument cannot be empty.", nameof(userName));
			// The stream, not the key, counts as the second credential here. A non-null stream
			// with a null password passes this check.
			if (password == null && privateKeyStream == null)
				throw new ArgumentException("Either private key or password must be specified.");
			// The stream is wrapped in a SecureShellPrivateKey synchronously, before the Task is
			// created. The stream is used inside that constructor, while still on the caller's
			// thread. When the stream is null, no key is built and null is forwarded.
			return AuthenticateAsync(userName, password, (privateKeyStream != null) ? new SecureShellPrivateKey(privateKeyStream, passphrase) : null, callback, userState);
		}

		/// <summary>
		///  Authenticates the user to the server by public key with password asynchronously.
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password. If no password is to be passed, specify null or an empty string in this argument.</param>
		/// <param name="privateKeyStream">The stream that contains private key. If no private key is to be passed, specify null or an empty string in this argument.</param>
		/// <param name="passphrase">The passphrase for the private key. You can specify the correct passphrase here or use TerminalServices object to pass a fixed password. If the private key is not encrypted, you can specify a null or an empty string here.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// <para><b>Authentication by public key</b></para>
		/// <para>
		/// If the private key is encrypted, you have to pass the correct passphrase to it. Once you pass a password, any command may prompt you to input password again. You can use <see cref="TerminalServices"/> object to pass a fixed password for these commands by setting the property TerminalServices.Password to valid value in advance. When the password is set in the TerminalServices, the future commands will not prompt you to input password again.
		/// </para>
		/// <para><b>Authentication by password</b></para>
		/// <para>
		/// This method will authenticate the user by password.
		/// </para>
		/// <para>
		/// When public key is available, authentication by public key will be tried first. If it fails, authentication by password will be tried.
		/// </para>
		/// <para>
		/// This call is the same as AuthenticateAsync(userName, password, privateKeyStream, passphrase, new AsyncCompletedEventHandler(OnAuthenticateCompleted), userState)
		/// </para>
		/// </remarks>
		public Task AuthenticateAsync(string userName, string password, Stream privateKeyStream, string passphrase, object userState = null)
		{
			// Adds OnAuthenticateCompleted as the callback to the stream-based form and nothing
			// else.
			return AuthenticateAsync(userName, password, privateKeyStream, passphrase, OnAuthenticateCompleted, userState);
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by password asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password.</param>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method will authenticate the user by password.
		/// </remarks>
		public Task AuthenticateAsync(string userName, string password, AsyncCompletedEventHandler callback, object userState = null)
		{
			// A password is mandatory here. The empty string is accepted because only null is
			// refused.
			if (password == null)
				throw new ArgumentNullException(nameof(password));
			// Slots 2 and 3 are null, so the request holds just the user name and password under
			// the shared authentication code 6.
			return c_A.c_HA(this, callback, userState, c_P, 6,
				new object[] { userName, password, null, null });
		}

		/// <summary>
		/// <para>
		/// Authenticates the user to the server by password asynchronously.
		/// </para>
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method will authenticate the user by password.
		/// <para>
		/// This call is the same as AuthenticateAsync(userName, password, new AsyncCompletedEventHandler(OnAuthenticateCompleted), userState)
		/// </para>
		/// </remarks>
		public Task AuthenticateAsync(string userName, string password, object userState = null)
		{
			// Passing the OnAuthenticateCompleted method group selects the overload taking an
			// AsyncCompletedEventHandler rather than this one's object userState. Completion is
			// therefore routed through that method.
			return AuthenticateAsync(userName, password, OnAuthenticateCompleted, userState);
		}

        #endregion

        #region Events

        /// <summary>
        /// <para>
        /// Occurs after a ConnectAsync operation completes.
        /// </para>
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden), Browsable(false), Description("Occurs after a ConnectAsync operation completes.")]
        public event AsyncCompletedEventHandler ConnectCompleted
        {
            // Combining delegates means a handler added twice runs twice on each completion.
            add { ik += value; }
            // Removing a handler that was never added leaves ik unchanged and raises no error.
            remove { ik -= value; }
        }
        /// <summary>
        ///   Raises the ConnectCompleted event.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden), Browsable(false)]
        protected virtual void OnConnectCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Reads ik into a local first. If another thread removes the last handler between the
            // check and the call, the local copy is still invoked and cannot be null.
            AsyncCompletedEventHandler handler = ik;
            // Passes the sender it was given through unchanged. The Banner and HostKeyVerifying
            // raisers, by contrast, always pass this.
            if (handler != null)
                handler(sender, e);
        }
		/// <summary>
		/// <para>
		/// Connects and initiates protocol negotiation with the server asynchronously. 
		/// </para>
		/// </summary>
		/// <param name="serverName">The name or IP address of the server. The serverName parameter can also hold a string representation of an IP address.</param>
		/// <param name="serverPort">The port number on server to connect.</param>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		public Task ConnectAsync(string serverName, int serverPort, AsyncCompletedEventHandler callback, object userState = null)
		{
			// ResolveAddress may rewrite serverName through the ref parameter. The rewritten
			// value, not the caller's original string, goes into the request array. Because it
			// runs before c_A.c_HA, anything it throws reaches the caller directly.
			ResolveAddress(ref serverName, serverPort);
			// Code 8 takes a two-slot array: the resolved server name, then the port. The port is
			// not range-checked in this method.
			return c_A.c_HA(this, callback, userState, c_P, 8,
				new object[] { serverName, serverPort });
		}

		/// <summary>
		/// <para>
		/// Connects and initiates protocol negotiation with the server asynchronously. 
		/// </para>
		/// </summary>
		/// <param name="serverName">The name or IP address of the server. The serverName parameter can also hold a string representation of an IP address.</param>
		/// <param name="serverPort">The port number on server to connect.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		public Task ConnectAsync(string serverName, int serverPort, object userState = null)
		{
			// With no callback, ConnectAsync completion goes to OnConnectCompleted, which raises
			// ConnectCompleted for all subscribers.
			return ConnectAsync(serverName, serverPort, OnConnectCompleted, userState);
		}

		#endregion


        /// <summary>
        /// <para>
        /// Occurs after a DisconnectAsync operation completes.
        /// </para>
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden), Browsable(false), Description("Occurs after a DisconnectAsync operation completes.")]
        public event AsyncCompletedEventHandler DisconnectCompleted
        {
            // Same delegate combining as the other events. Duplicate subscriptions each fire.
            add { il += value; }
            remove { il -= value; }
        }
        /// <summary>
        ///   Raises the DisconnectCompleted event.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden), Browsable(false)]
        protected virtual void OnDisconnectCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The local copy guards against a handler being removed on another thread between the
            // null test and the call.
            AsyncCompletedEventHandler handler = il;
            if (handler != null)
                handler(sender, e);
        }
		/// <summary>
		/// <para>
		/// Logs off the server asynchronously.
		/// </para>
		/// </summary>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		public Task DisconnectAsync(AsyncCompletedEventHandler callback, object userState = null)
		{
			// Disconnect takes no arguments, but the code-9 request still gets an empty array
			// rather than null.
			return c_A.c_HA(this, callback, userState, c_P, 9, new object[0]);
		}

		/// <summary>
		/// <para>
		/// Logs off the server asynchronously.
		/// </para>
		/// </summary>
		public Task DisconnectAsync(object userState = null)
		{
			// The parameterless overload routes completion to OnDisconnectCompleted, so
			// DisconnectCompleted subscribers are notified.
			return DisconnectAsync(OnDisconnectCompleted, userState);
		}


        /// <summary>
        /// <para>
        /// Occurs after a ReuseConnectionAsync operation completes.
        /// </para>
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden), Browsable(false), Description("Occurs after a ReuseConnectionAsync operation completes.")]
        public event AsyncCompletedEventHandler ReuseConnectionCompleted
        {
            // Subscriptions accumulate with +=. Removal undoes one subscription at a time.
            add { im += value; }
            remove { im -= value; }
        }
        /// <summary>
        ///   Raises the ReuseConnectionCompleted event.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden), Browsable(false)]
        protected virtual void OnReuseConnectionCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A snapshot of im is taken before testing it, so the invocation uses a non-null
            // delegate even under concurrent removal.
            AsyncCompletedEventHandler handler = im;
            if (handler != null)
                handler(sender, e);
        }
		/// <summary>
		/// <para>
		/// Reuses the connection created in another FileServicesClient object asynchronously.
		/// </para>
		/// </summary>
		/// <param name="connection">The connection created with another FileServicesClient object.</param>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method reuses the connection created in another FileServicesClient object, and you don't have to authenticate the user to the server again. 
		/// </remarks>
		public Task ReuseConnectionAsync(SecureShellConnection connection, AsyncCompletedEventHandler callback, object userState = null)
		{
			// The connection is the only thing checked. A non-null connection from a client that
			// has since disconnected is not caught here.
			if (connection == null)
				throw new ArgumentNullException(nameof(connection));
			// Code 10 carries a single slot holding the connection. No credentials are sent, which
			// matches the remark that the user needs no new authentication.
			return c_A.c_HA(this, callback, userState, c_P, 10,
				new object[] { connection });
		}

		/// <summary>
		/// <para>
		/// Reuses the connection created in another FileServicesClient object asynchronously.
		/// </para>
		/// </summary>
		/// <param name="connection">The connection created with another FileServicesClient object.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method reuses the connection created in another FileServicesClient object, and you don't have to authenticate the user to the server again. 
		/// </remarks>
		public Task ReuseConnectionAsync(SecureShellConnection connection, object userState = null)
		{
			// Completion goes to OnReuseConnectionCompleted, which raises
			// ReuseConnectionCompleted.
			return ReuseConnectionAsync(connection, OnReuseConnectionCompleted, userState);
		}

		/// <summary>
		/// <para>
		/// Reuses the secure shell connection created in another client object asynchronously.
		/// </para>
		/// </summary>
		/// <param name="sshClient">The client object whose secure shell connection you want to reuse.</param>
		/// <param name="callback">The delegate that will be run after the method completes.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method reuses the connection created in another client object, and you don't have to authenticate the user to the server again. 
		/// </remarks>
		public Task ReuseConnectionAsync(ISecureShellClient sshClient, AsyncCompletedEventHandler callback, object userState = null)
		{
			// The source client must be non-null and already authenticated. A connected but
			// unauthenticated client throws InvalidOperationException here instead of failing
			// later inside the request.
			if (sshClient == null)
				throw new ArgumentNullException(nameof(sshClient));
			else if (!sshClient.IsAuthenticated)
				throw new InvalidOperationException("Not authenticated to the server.");
			// Takes the client's Connection and reuses the connection-based overload. If that
			// property returned null, the ArgumentNullException would name "connection" rather
			// than "sshClient".
			return ReuseConnectionAsync(sshClient.Connection, callback, userState);
		}

		/// <summary>
		/// <para>
		/// Reuses the secure shell connection created in another client object asynchronously.
		/// </para>
		/// </summary>
		/// <param name="sshClient">The client object whose secure shell connection you want to reuse.</param>
		/// <param name="userState">The object associated with this method call, which will be passed to the callback delegate when invoked.</param>
		/// <remarks>
		/// This method reuses the connection created in another client object, and you don't have to authenticate the user to the server again. 
		/// </remarks>
		public Task ReuseConnectionAsync(ISecureShellClient sshClient, object userState = null)
		{
			// Adds the default completion handler. The authentication precondition is enforced one
			// level down.
			return ReuseConnectionAsync(sshClient, OnReuseConnectionCompleted, userState);
		}


        /// <summary>
        /// <para>
        /// Gets or sets the proxy used to connect to the server. 
        /// </para>
        /// </summary>
        /// <remarks>
        /// A default proxy object is created on first access if none has been set.
        /// </remarks>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public WebProxyEx Proxy {
            // The getter creates a proxy lazily. Callers can therefore configure Proxy without
            // ever assigning one.
            get {
                // The lock makes the null test and the creation one step. Two threads reading
                // Proxy for the first time get the same instance, not one each.
                lock (c_OD) {
                    // Creation happens only while no proxy has been stored. For example, a fresh
                    // client reading Proxy gets a new WebProxyEx, and every later read returns
                    // that same object until a setter replaces it.
                    if (c_D0D == null)
                        c_D0D = new WebProxyEx();
                    // Returned while the lock is still held, so a concurrent setter cannot swap
                    // the value between the assignment and the read.
                    return c_D0D as WebProxyEx;
                }
            }
            // Assignments replace the stored proxy outright. Changes made to the previously
            // returned object no longer apply after a new one is set.
            set {
                // Null is refused. Once a proxy exists, the getter therefore never has to create
                // another unless nothing was ever stored.
                if (value == null)
                    throw new ArgumentNullException("value");
                // Takes the same lock as the getter, so a read sees either the old or the new
                // proxy and never a half-finished state.
                lock (c_OD)
                    c_D0D = value;
            }
        }


		
        /// <summary>
        /// <para>
        /// Occurs when a banner message is received from the server.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// Banner message often contains a server message of the day. You can use this event to receive and process the banner message.
        /// </para>
        /// </remarks>
       [Description("Occurs when a banner message is received from the server.")]
        public event EventHandler<BannerEventArgs> Banner
        {
            // Banner handlers accumulate. Each one added receives every banner message.
            add { io += value; }
            remove { io -= value; }
        }
        /// <summary>
        ///   Raises the Banner event.
        /// </summary>
        protected virtual void OnBanner(object sender, BannerEventArgs e) {
            // The handler list is copied before use, so an unsubscription on another thread cannot
            // make the call hit a null delegate.
            EventHandler<BannerEventArgs> handler = io;
            // The sender parameter is ignored. Subscribers always receive this client as the
            // sender, whatever the caller passed.
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// <para>
        /// Occurs when a fingerprint is received from the server and needs to be validated.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// If you do not specify any handler for this event, this client refuses every fingerprint, and Connect fails.
        /// </para>
        /// </remarks>
        [Description("Occurs when a fingerprint is received from the server and needs to be validated.")]
        public event EventHandler<HostKeyVerifyingEventArgs> HostKeyVerifying
        {
            // Every added handler runs on each host key check. When several are subscribed, they
            // all see the same event args in order.
            add { ip += value; }
            remove { ip -= value; }
        }
            /// <summary>
            ///   Raises the HostKeyVerifying event.
            /// </summary>
            protected virtual void OnHostKeyVerifying(object sender, HostKeyVerifyingEventArgs e) {
                // Takes a local copy of ip so the null test and the call work on the same
                // delegate.
                EventHandler<HostKeyVerifyingEventArgs> handler = ip;
                // With subscribers, the decision is left to them. The else branch forces Accept to
                // false, overriding whatever value the event args held when no one is listening.
                if (handler != null)
                    handler(this, e);
                else
                    e.Accept = false;
            }

        /// <summary>
        /// <para>
        /// Occurs when an authentication request is received from the server that cannot be answered programatically.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// KeyboardInteractiveAuthenticationHandler provides more authentication options for the user. It could be used by dynamic authentication method by which questions are issued and answered in a step by step mode, respecially when two factor authentication is used. For example, one time password authentication could be handled using this handler.
        /// </para>
        /// </remarks>
        [Description("Occurs when an authentication request is received from the server that cannot be answered programatically.")]
        public event KeyboardInteractiveAuthenticationEventHandler KeyboardInteractiveAuthentication
        {
            // Handlers added here are separate from the handler passed to AuthenticateAsync, which
            // travels in slot 3 of the request array instead.
            add { iq += value; }
            remove { iq -= value; }
        }
        /// <summary>
        ///   Raises the KeyboardInteractiveAuthentication event.
        /// </summary>
        protected virtual void OnKeyboardInteractiveAuthentication(object sender, KeyboardInteractiveAuthenticationEventArgs e) {
            // The local copy keeps the call from failing if the last subscriber is removed
            // concurrently.
            KeyboardInteractiveAuthenticationEventHandler handler = iq;
            // Without a subscriber, the request is not answered: e.Ignore() is called instead, so
            // the prompt is dismissed rather than left waiting.
            if (handler != null)
                handler(this, e);
            else
                e.Ignore();
        }

        /// <summary>
        /// <para>
        /// Occurs when user's password need to be changed.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// If you do not specify any handler for this event, the application will disconnect against the server.
        /// </para>
        /// </remarks>
       [Description("Occurs when user's password need to be changed.")]
        public event EventHandler<PasswordChangeRequestEventArgs> PasswordChangeRequest
        {
            // Duplicate subscriptions each receive the password change request.
            add { ir += value; }
            remove { ir -= value; }
        }
        /// <summary>
        ///   Raises the PasswordChangeRequest event.
        /// </summary>
        protected virtual void OnPasswordChangeRequest(object sender, PasswordChangeRequestEventArgs e) {
            // Snapshot of ir taken before the null test, the same pattern as the other raisers.
            EventHandler<PasswordChangeRequestEventArgs> handler = ir;
            // Unlike the host-key and keyboard-interactive raisers, nothing is written to e when
            // no one is subscribed. The args keep the state they were created with.
            if (handler != null)
                handler(this, e);
        }


        /// <summary>
        /// <para>
        /// Occurs when a command has been sent to or a response has been received from the server.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// When this event occurs, you can check <see cref="CommandResponseEventArgs">CommandResponseEventArgs</see> object to know the operation code of the command and response, text of response, etc.
        /// </para>
        /// </remarks>
        [Description("Occurs when a command has been sent to or a response has been received from the server.")]
        public event EventHandler<CommandResponseEventArgs> CommandResponse
        {
            // Handlers are combined with += and removed one at a time with -=.
            add { it += value; }
            remove { it -= value; }
        }
        /// <summary>
        ///   Raises the CommandResponse event.
        /// </summary>
        protected virtual void OnCommandResponse(CommandResponseEventArgs e) {
            // Raises the event through c_A.c_B with the delegate, this client and the args, rather
            // than invoking the delegate inline as the other raisers do.
            c_A.c_B(it, this, e);
        }

#pragma warning restore 1591

        /// <summary>
        /// <para>
        /// Occurs when the state of the Sftp object is changed.
        /// </para>
        /// </summary>
        [Description("Occurs when the state of the Sftp object is changed.")]
        public event EventHandler<RemoteFileSystemStateChangedEventArgs> StateChanged
        {
            // Every subscribed handler receives each state change.
            add { iu += value; }
            remove { iu -= value; }
        }
        /// <summary>
        /// Raises the StateChanged event.
        /// </summary>
        protected virtual void OnStateChanged(RemoteFileSystemStateChangedEventArgs e)
        {
            // Raised through the same c_A.c_B path as CommandResponse, with this client as the
            // sender.
            c_A.c_B(iu, this, e);
        }

		#region Private Members

		/// <summary>
		/// Records whether this client should disconnect itself after a transfer. The result is
		/// stored for FinishTransfer to read.
		/// </summary>
		protected internal override void EnsureFileSystem(FileSystem fileSystem, object[] conn, object[] authn)
		{
			// Each call overwrites c_V5M with the result of FileSystem.EnsureClient for the given
			// connect and authenticate arguments. A later false result clears a mark set by an
			// earlier call.
			c_V5M = FileSystem.EnsureClient(this, conn, authn);
		}

		/// <summary>
		/// Runs after a transfer finishes. The base class work happens first, and only then does
		/// this client possibly drop its own connection.
		/// </summary>
		internal override void FinishTransfer(FileServicesStatistics statistics, FileSystemTransferStatistics transferStatistics, AsyncOperation asyncOp)
		{
			// The base call comes first, so the base class finishes its work while the connection
			// is still open.
			base.FinishTransfer(statistics, transferStatistics, asyncOp);
			// The cleanup runs only when LoopsTotal is zero. With any other value, both the
			// connection and c_V5M are left untouched for a later call.
			if (LoopsTotal == 0)
			{
				// Disconnects only when EnsureFileSystem marked the client and the link is still
				// up. An already-dropped connection is not disconnected a second time.
				if (c_V5M && IsConnected)
				{
					// Any exception from Disconnect is discarded, so a failed logoff cannot escape
					// FinishTransfer after the base class has run.
					try { Disconnect(); }
					catch { }
				}
				// The flag is cleared whether or not the disconnect ran or succeeded. A later
				// FinishTransfer disconnects again only if EnsureFileSystem sets the flag anew.
				c_V5M = false;
			}
		}
		#endregion
	}
}

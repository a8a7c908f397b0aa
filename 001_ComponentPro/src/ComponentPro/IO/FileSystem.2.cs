/*
 * Provides asynchronous forms of several file-system operations (file length, item info, directory
 * and name listing, rename, last-write-time update and checksum) and a recursive one-way sync of
 * one directory pair between two FileSystem instances. Each async method checks its paths where
 * required and forwards to c_A.c_HA with this instance, a callback, the user state, c_P, an
 * integer operation code and its arguments packed in an object array. Overloads without a callback
 * pass the matching protected OnXxxCompleted method, which raises the public event of the same
 * stem. Event backing fields are updated lock-free, so handlers can be added or removed from any
 * thread. A group of properties wraps fields holding settings; RestoreFileProperties and the c_DMM
 * field decide which GetItemInfoParts GetItemInfoPartsBeforeTransferring returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using ComponentPro.Diagnostics;

namespace ComponentPro.IO {
    public abstract partial class FileSystem : Component, c_C, IFileSystem, ITraceSource {

        /// <summary>
        /// The path goes through ValidatePath on the calling thread before anything is handed to
        /// c_A.c_HA, with operation code 14 and a one-element argument array.
        /// </summary>
        public Task<long> GetFileLengthAsync(string filePath, ExtendedAsyncCompletedEventHandler<long> callback, object userState=null) {
            ValidatePath(filePath, "filePath");
            return c_A.c_HA<long>(this, callback, userState, c_P, 14, new object[] { filePath });
        }
        
        /// <summary>
        /// Completion with no caller-supplied callback is routed to OnGetFileLengthCompleted.
        /// </summary>
        public Task<long> GetFileLengthAsync(string filePath, object userState = null) {
            return GetFileLengthAsync(filePath, OnGetFileLengthCompleted, userState);
        }

        /// <summary>
        /// The add and remove accessors swap the delegate held in cv with
        /// Interlocked.CompareExchange in a retry loop. Each pass combines or removes the handler
        /// against a snapshot; if another thread changed cv meanwhile, the exchange returns the
        /// newer value, the loop runs again on it, and no subscription is lost. Removing a handler
        /// that was never added leaves the delegate unchanged and exits after one pass.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [Description("Occurs when an asynchronous GetItemInfoAsync operation completes.")]
        public event ExtendedAsyncCompletedEventHandler<FileInfoBase> GetItemInfoCompleted {
            add {
                ExtendedAsyncCompletedEventHandler<FileInfoBase> h = this.cv;
                ExtendedAsyncCompletedEventHandler<FileInfoBase> h_;
                do {
                    h_ = h;
                    ExtendedAsyncCompletedEventHandler<FileInfoBase> h__ = (ExtendedAsyncCompletedEventHandler<FileInfoBase>)Delegate.Combine(h_, value);
                    h = Interlocked.CompareExchange(ref this.cv, h__, h_);
                } while (h != h_);
            }
            remove {
                ExtendedAsyncCompletedEventHandler<FileInfoBase> h = this.cv;
                ExtendedAsyncCompletedEventHandler<FileInfoBase> h_;
                do {
                    h_ = h;
                    ExtendedAsyncCompletedEventHandler<FileInfoBase> h__ = (ExtendedAsyncCompletedEventHandler<FileInfoBase>)Delegate.Remove(h_, value);
                    h = Interlocked.CompareExchange(ref this.cv, h__, h_);
                } while (h != h_);
            }
        }
        
        /// <summary>
        /// Copies cv into a local before the null test, so a handler removed by another thread
        /// between the test and the call cannot make the invocation dereference null. Handlers run
        /// synchronously, in subscription order, on whichever thread calls this method. Because it
        /// is virtual, an override that skips the base call suppresses the event.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnGetItemInfoCompleted(object sender, ExtendedAsyncCompletedEventArgs<FileInfoBase> e) {
            ExtendedAsyncCompletedEventHandler<FileInfoBase> h = this.cv;
            if ((h != null)) {
                h(sender, e);
            }
        }
        
        /// <summary>
        /// Besides the path, GetItemInfoParts.All is always sent, so this form requests every part
        /// of the item info; operation code 15.
        /// </summary>
        public Task<FileInfoBase> GetItemInfoAsync(string path, ExtendedAsyncCompletedEventHandler<FileInfoBase> callback, object userState=null) {
            ValidatePath(path, "path");
            return c_A.c_HA<FileInfoBase>(this, callback, userState, c_P, 15, new object[] { path, GetItemInfoParts.All });
        }
        
        /// <summary>
        /// Callers that pass no callback get the result through the GetItemInfoCompleted event via
        /// OnGetItemInfoCompleted.
        /// </summary>
        public Task<FileInfoBase> GetItemInfoAsync(string path, object userState = null) {
            return GetItemInfoAsync(path, OnGetItemInfoCompleted, userState);
        }
        
        /// <summary>
        /// Same lock-free add/remove pattern as GetItemInfoCompleted, over the cw field, carrying a
        /// FileInfoCollection result.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [Description("Occurs when an asynchronous ListDirectoryAsync operation completes.")]
        public event ExtendedAsyncCompletedEventHandler<FileInfoCollection> ListDirectoryCompleted {
            add {
                ExtendedAsyncCompletedEventHandler<FileInfoCollection> h = this.cw;
                ExtendedAsyncCompletedEventHandler<FileInfoCollection> h_;
                do {
                    h_ = h;
                    ExtendedAsyncCompletedEventHandler<FileInfoCollection> h__ = (ExtendedAsyncCompletedEventHandler<FileInfoCollection>)Delegate.Combine(h_, value);
                    h = Interlocked.CompareExchange(ref this.cw, h__, h_);
                } while (h != h_);
            }
            remove {
                ExtendedAsyncCompletedEventHandler<FileInfoCollection> h = this.cw;
                ExtendedAsyncCompletedEventHandler<FileInfoCollection> h_;
                do {
                    h_ = h;
                    ExtendedAsyncCompletedEventHandler<FileInfoCollection> h__ = (ExtendedAsyncCompletedEventHandler<FileInfoCollection>)Delegate.Remove(h_, value);
                    h = Interlocked.CompareExchange(ref this.cw, h__, h_);
                } while (h != h_);
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnListDirectoryCompleted(object sender, ExtendedAsyncCompletedEventArgs<FileInfoCollection> e) {
            ExtendedAsyncCompletedEventHandler<FileInfoCollection> h = this.cw;
            if ((h != null)) {
                h(sender, e);
            }
        }

        /// <summary>
        /// The only overload taking raw flags. The int is cast to ListDirFlags without any check,
        /// and path fills two slots of the argument array. No ValidatePath call is made, so a null
        /// path is accepted; the overloads below pass null when the caller gives no path.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public Task<FileInfoCollection> ListDirectoryAsync(string path, SearchCondition searchCondition, int flags, ExtendedAsyncCompletedEventHandler<FileInfoCollection> callback, object userState = null) {
            return c_A.c_HA<FileInfoCollection>(this, callback, userState, c_P, 16, new object[] { path, path, searchCondition, (ListDirFlags)flags });
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public Task<FileInfoCollection> ListDirectoryAsync(string path, SearchCondition searchCondition, int flags, object userState = null) {
            return ListDirectoryAsync(path, searchCondition, flags, OnListDirectoryCompleted, userState);
        }
        
        /// <summary>
        /// Every public ListDirectoryAsync overload reaches the raw form with flags 0; a null
        /// searchCondition is forwarded unchanged.
        /// </summary>
        public Task<FileInfoCollection> ListDirectoryAsync(string path, SearchCondition searchCondition, ExtendedAsyncCompletedEventHandler<FileInfoCollection> callback, object userState=null) {
            return ListDirectoryAsync(path, searchCondition, 0, callback, userState);
        }
        
        public Task<FileInfoCollection> ListDirectoryAsync(string path, SearchCondition searchCondition, object userState = null) {
            return ListDirectoryAsync(path, searchCondition, OnListDirectoryCompleted, userState);
        }

        /// <summary>
        /// Without a condition, null is passed for searchCondition along with flags 0.
        /// </summary>
        public Task<FileInfoCollection> ListDirectoryAsync(string path, ExtendedAsyncCompletedEventHandler<FileInfoCollection> callback, object userState=null) {
            return ListDirectoryAsync(path, null, 0, callback, userState);
        }
        
        public Task<FileInfoCollection> ListDirectoryAsync(string path, object userState = null) {
            return ListDirectoryAsync(path, null, 0, OnListDirectoryCompleted, userState);
        }
        
        /// <summary>
        /// The forms without a path pass null as path to the raw overload.
        /// </summary>
        public Task<FileInfoCollection> ListDirectoryAsync(ExtendedAsyncCompletedEventHandler<FileInfoCollection> callback, object userState=null) {
            return ListDirectoryAsync(null, null, 0, callback, userState);
        }
        
        public Task<FileInfoCollection> ListDirectoryAsync(object userState = null) {
            return ListDirectoryAsync(null, null, 0, OnListDirectoryCompleted, userState);
        }
        
        public Task<FileInfoCollection> ListDirectoryAsync(SearchCondition searchCondition, ExtendedAsyncCompletedEventHandler<FileInfoCollection> callback, object userState=null) {
            return ListDirectoryAsync(null, searchCondition, 0, callback, userState);
        }
        
        public Task<FileInfoCollection> ListDirectoryAsync(SearchCondition searchCondition, object userState = null) {
            return ListDirectoryAsync(searchCondition, OnListDirectoryCompleted, userState);
        }

        /// <summary>
        /// Same lock-free pattern over the cx field, carrying the string[] result of ListNameAsync.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [Description("Occurs when an asynchronous ListNameAsync operation completes.")]
        public event ExtendedAsyncCompletedEventHandler<string[]> ListNameCompleted {
            add {
                ExtendedAsyncCompletedEventHandler<string[]> h = this.cx;
                ExtendedAsyncCompletedEventHandler<string[]> h_;
                do {
                    h_ = h;
                    ExtendedAsyncCompletedEventHandler<string[]> h__ = (ExtendedAsyncCompletedEventHandler<string[]>)Delegate.Combine(h_, value);
                    h = Interlocked.CompareExchange(ref this.cx, h__, h_);
                } while (h != h_);
            }
            remove {
                ExtendedAsyncCompletedEventHandler<string[]> h = this.cx;
                ExtendedAsyncCompletedEventHandler<string[]> h_;
                do {
                    h_ = h;
                    ExtendedAsyncCompletedEventHandler<string[]> h__ = (ExtendedAsyncCompletedEventHandler<string[]>)Delegate.Remove(h_, value);
                    h = Interlocked.CompareExchange(ref this.cx, h__, h_);
                } while (h != h_);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnListNameCompleted(object sender, ExtendedAsyncCompletedEventArgs<string[]> e) {
            ExtendedAsyncCompletedEventHandler<string[]> h = this.cx;
            if ((h != null)) {
                h(sender, e);
            }
        }

        /// <summary>
        /// No ValidatePath call here, so the null path and null condition supplied by the shorter
        /// overloads reach c_A.c_HA unchanged; operation code 17.
        /// </summary>
        public Task<string[]> ListNameAsync(string path, SearchCondition searchCondition, ExtendedAsyncCompletedEventHandler<string[]> callback, object userState=null) {
            return c_A.c_HA<string[]>(this, callback, userState, c_P, 17, new object[] { path, searchCondition });
        }

        public Task<string[]> ListNameAsync(string path, SearchCondition searchCondition, object userState = null) {
            return ListNameAsync(path, searchCondition, OnListNameCompleted, userState);
        }
        
        /// <summary>
        /// Without a condition, null is passed for searchCondition.
        /// </summary>
        public Task<string[]> ListNameAsync(string path, ExtendedAsyncCompletedEventHandler<string[]> callback, object userState=null) {
            return ListNameAsync(path, null, callback, userState);
        }
        
        public Task<string[]> ListNameAsync(string path, object userState = null) {
            return ListNameAsync(path, OnListNameCompleted, userState);
        }
        
        public Task<string[]> ListNameAsync(ExtendedAsyncCompletedEventHandler<string[]> callback, object userState=null) {
            return ListNameAsync(null, callback, userState);
        }
        
        public Task<string[]> ListNameAsync(object userState = null) {
            return ListNameAsync(null, OnListNameCompleted, userState);
        }

        /// <summary>
        /// RenameAsync produces no value, so this event uses the plain AsyncCompletedEventHandler
        /// over the cy field rather than the generic extended handler.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [Description("Occurs when an asynchronous RenameAsync operation completes.")]
        public event AsyncCompletedEventHandler RenameCompleted {
            add {
                AsyncCompletedEventHandler h = this.cy;
                AsyncCompletedEventHandler h_;
                do {
                    h_ = h;
                    AsyncCompletedEventHandler h__ = (AsyncCompletedEventHandler)Delegate.Combine(h_, value);
                    h = Interlocked.CompareExchange(ref this.cy, h__, h_);
                } while (h != h_);
            }
            remove {
                AsyncCompletedEventHandler h = this.cy;
                AsyncCompletedEventHandler h_;
                do {
                    h_ = h;
                    AsyncCompletedEventHandler h__ = (AsyncCompletedEventHandler)Delegate.Remove(h_, value);
                    h = Interlocked.CompareExchange(ref this.cy, h__, h_);
                } while (h != h_);
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnRenameCompleted(object sender, AsyncCompletedEventArgs e) {
            AsyncCompletedEventHandler h = this.cy;
            if ((h != null)) {
                h(sender, e);
            }
        }
        
        /// <summary>
        /// Both paths go through ValidatePath, path first, before the non-generic c_A.c_HA overload
        /// is called with code 3.
        /// </summary>
        public Task RenameAsync(string path, string newPath, AsyncCompletedEventHandler callback, object userState=null) {
            ValidatePath(path, "path");
            ValidatePath(newPath, "newPath");
            return c_A.c_HA(this, callback, userState, c_P, 3, new object[] { path, newPath });
        }
        
        public Task RenameAsync(string path, string newPath, object userState = null) {
            return RenameAsync(path, newPath, OnRenameCompleted, userState);
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [Description("Occurs when an asynchronous SetLastWriteTimeAsync operation completes.")]
        public event AsyncCompletedEventHandler SetLastWriteTimeCompleted {
            add {
                AsyncCompletedEventHandler h = this.cz;
                AsyncCompletedEventHandler h_;
                do {
                    h_ = h;
                    AsyncCompletedEventHandler h__ = (AsyncCompletedEventHandler)Delegate.Combine(h_, value);
                    h = Interlocked.CompareExchange(ref this.cz, h__, h_);
                } while (h != h_);
            }
            remove {
                AsyncCompletedEventHandler h = this.cz;
                AsyncCompletedEventHandler h_;
                do {
                    h_ = h;
                    AsyncCompletedEventHandler h__ = (AsyncCompletedEventHandler)Delegate.Remove(h_, value);
                    h = Interlocked.CompareExchange(ref this.cz, h__, h_);
                } while (h != h_);
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnSetLastWriteTimeCompleted(object sender, AsyncCompletedEventArgs e) {
            AsyncCompletedEventHandler h = this.cz;
            if ((h != null)) {
                h(sender, e);
            }
        }
        
        /// <summary>
        /// newDateTime is packed as given; ServerTimeZoneOffset is not applied in this method.
        /// </summary>
        public Task SetLastWriteTimeAsync(string path, DateTime newDateTime, AsyncCompletedEventHandler callback, object userState=null) {
            ValidatePath(path, "path");
            return c_A.c_HA(this, callback, userState, c_P, 4, new object[] { path, newDateTime });
        }
        
        public Task SetLastWriteTimeAsync(string path, DateTime newDateTime, object userState = null) {
            return SetLastWriteTimeAsync(path, newDateTime, OnSetLastWriteTimeCompleted, userState);
        }

        /// <summary>
        /// Same lock-free pattern over the da field, carrying the checksum string.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [Description("Occurs when an asynchronous GetFileChecksumAsync operation completes.")]
        public event ExtendedAsyncCompletedEventHandler<string> GetFileChecksumCompleted {
            add {
                ExtendedAsyncCompletedEventHandler<string> h = this.da;
                ExtendedAsyncCompletedEventHandler<string> h_;
                do {
                    h_ = h;
                    ExtendedAsyncCompletedEventHandler<string> h__ = (ExtendedAsyncCompletedEventHandler<string>)Delegate.Combine(h_, value);
                    h = Interlocked.CompareExchange(ref this.da, h__, h_);
                } while (h != h_);
            }
            remove {
                ExtendedAsyncCompletedEventHandler<string> h = this.da;
                ExtendedAsyncCompletedEventHandler<string> h_;
                do {
                    h_ = h;
                    ExtendedAsyncCompletedEventHandler<string> h__ = (ExtendedAsyncCompletedEventHandler<string>)Delegate.Remove(h_, value);
                    h = Interlocked.CompareExchange(ref this.da, h__, h_);
                } while (h != h_);
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnGetFileChecksumCompleted(object sender, ExtendedAsyncCompletedEventArgs<string> e) {
            ExtendedAsyncCompletedEventHandler<string> h = this.da;
            if ((h != null)) {
                h(sender, e);
            }
        }

        /// <summary>
        /// After the path check, offset and length go through c_SX.c_XX together with their
        /// parameter names; the checksum type leads the argument array for operation code 21.
        /// </summary>
        public Task<string> GetFileChecksumAsync(FileChecksumType type, string path, long offset, long length, ExtendedAsyncCompletedEventHandler<string> callback, object userState=null) {
            ValidatePath(path, "path");
            c_SX.c_XX(offset, "offset", length, "count");
            return c_A.c_HA<string>(this, callback, userState, c_P, 21, new object[] { type, path, offset, length });
        }

        public Task<string> GetFileChecksumAsync(FileChecksumType type, string path, long offset, long length, object userState = null) {
            return GetFileChecksumAsync(type, path, offset, length, OnGetFileChecksumCompleted, userState);
        }
        
        /// <summary>
        /// The short form supplies offset 0 and length -1 as the range.
        /// </summary>
        public Task<string> GetFileChecksumAsync(FileChecksumType type, string path, ExtendedAsyncCompletedEventHandler<string> callback, object userState=null) {
            return GetFileChecksumAsync(type, path, 0, -1, callback, userState);
        }
        
        public Task<string> GetFileChecksumAsync(FileChecksumType type, string path, object userState = null) {
            return GetFileChecksumAsync(type, path, OnGetFileChecksumCompleted, userState);
        }

        /// <summary>
        /// Decides which item details to fetch before a transfer. Worked example: if cl and ck are
        /// null on this instance and anotherFileSystem is null, the result starts as None; if
        /// either field is set on either side, it starts as c_DMM. Then, with
        /// copyToAnotherFileSystem and RestoreFileProperties both true, Time is OR-ed in, so the
        /// None case becomes Time alone.
        /// </summary>
        protected internal virtual GetItemInfoParts GetItemInfoPartsBeforeTransferring(FileSystem anotherFileSystem, bool copyToAnotherFileSystem) {
            GetItemInfoParts parts;
            if (((this.cl == null) && (this.ck == null))) {
                if (((anotherFileSystem == null)
                            || ((anotherFileSystem.cl == null) && (anotherFileSystem.ck == null)))) {
                    parts = GetItemInfoParts.None;
                }
                else {
                    // The other file system having cl or ck set is enough to use c_DMM even when
                    // this one has neither.
                    parts = this.c_DMM;
                }
            }
            else {
                parts = this.c_DMM;
            }
            // Time is added independently of the branch above, so it is present whenever copying
            // to another file system with RestoreFileProperties on.
            if ((copyToAnotherFileSystem && RestoreFileProperties)) {
                parts |= GetItemInfoParts.Time;
            }
            return parts;
        }

        /// <summary>
        /// Wraps c_DMM. GetItemInfoPartsBeforeTransferring reads the field directly, so overriding
        /// this virtual property changes what callers read but not what that method returns.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual GetItemInfoParts FileInfoPartsToGetBeforeTransferring {
            get {
                return this.c_DMM;
            }
            set {
                this.c_DMM = value;
            }
        }
        
        /// <summary>
        /// DefaultValue only tells the designer which value counts as default for reset and
        /// serialization; it does not set c_EMM. The setter stores any int, zero or negative
        /// included, with no check here.
        /// </summary>
        [Category("Behavior")]
        [DefaultValue(100)]
        [Description("Specifies the length of the interval in milliseconds between the Progress events fired during transfer. The default value is 100 ms.")]
        public virtual int ProgressInterval {
            get {
                return this.c_EMM;
            }
            set {
                this.c_EMM = value;
            }
        }
        
        /// <summary>
        /// Only stores the TimeSpan in c_DLM; no conversion is done in this property.
        /// </summary>
        [Category("Behavior")]
        [DefaultValue(typeof(TimeSpan), "00:00:00")]
        [Description("This value is used to synchronize the CreationTime and LastWriteTime of files after a transfer. The default value is TimeSpan.Zero.")]
        public virtual TimeSpan ServerTimeZoneOffset {
            get {
                return this.c_DLM;
            }
            set {
                this.c_DLM = value;
            }
        }
        
        /// <summary>
        /// Read by GetItemInfoPartsBeforeTransferring, where true adds GetItemInfoParts.Time when
        /// copying to another file system.
        /// </summary>
        [Category("Behavior")]
        [DefaultValue(false)]
        [Description("Indicates whether to restore file properties including LastWriteTime, LastAccessTime, and CreationTime after downloading or uploading if possible.")]
        public virtual bool RestoreFileProperties {
            get {
                return this.c_ELM;
            }
            set {
                this.c_ELM = value;
            }
        }
        
        /// <summary>
        /// Static, so the value is shared by every FileSystem instance, unlike the per-instance
        /// settings above; the setter stores it unchecked.
        /// </summary>
        public static int BytesPerSecondUpdateInterval {
            get {
                return c_CLM;
            }
            set {
                c_CLM = value;
            }
        }

        /// <summary>
        /// Plain pass-through to c_H7E, typed as object.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual object TraceSource {
            get {
                return this.c_H7E;
            }
            set {
                this.c_H7E = value;
            }
        }
        
        /// <summary>
        /// Plain pass-through to c_J7E.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual XTrace TraceListenerManager {
            get {
                return this.c_J7E;
            }
            set {
                this.c_J7E = value;
            }
        }

        /// <summary>
        /// Syncs one directory pair from source to destination in three ordered passes: list the
        /// destination into a name map, walk the source listing creating, updating or recursing per
        /// item, then delete destination items whose names the source pass never recorded. The
        /// third pass depends on sourceItems being filled by the second. destinationPath and
        /// modifiedDestinationPath are passed unchanged on recursion and serve only as the base
        /// paths given to SearchCondition.Matches.
        /// </summary>
        private static void SyncDirectory(FileSystem source, FileSystem destination, string destinationPath, FileInfoBase sourceDirectory, string modifiedDestinationPath, FileInfoBase destinationDirectory, QuickSyncOptions options, AsyncOperation asyncOp) {
            // Both maps are keyed by item.Name, as the foreach over destinationItems yields
            // KeyValuePair<string, FileInfoBase>, so source and destination items are paired by
            // name alone.
            c_YC<string, FileInfoBase> destinationItems = new c_YC<string, FileInfoBase>();
            c_YC<string, FileInfoBase> sourceItems = new c_YC<string, FileInfoBase>();
            // The same flags drive both listings, so both sides are read the same way; Recursive
            // is added only when options.Recursive is true.
            ListDirFlags flags = (ListDirFlags.Contents | (options.Recursive ? ListDirFlags.Recursive : 0));
            FileInfoCollection list = destination.ListDirectorySync(destinationDirectory.OriginalPath, destinationDirectory.OriginalPath, options.SearchCondition, flags, asyncOp);
            for (int i = 0; (i < list.Count); i++) {
                FileInfoBase item = list[i];
                // Destination symlinks never enter the map, so they are neither compared nor
                // deleted. Files always enter; directories enter only when no condition is set or
                // it matches against modifiedDestinationPath.
                if ((!item.IsSymlink && (!item.IsDirectory || (options.SearchCondition == null) || options.SearchCondition.Matches(item, modifiedDestinationPath, true)))) {
                    destinationItems.c_WD(item.Name, item);
                }
            }
            list = source.ListDirectorySync(sourceDirectory.OriginalPath, sourceDirectory.OriginalPath, options.SearchCondition, flags, asyncOp);
            for (int j = 0; (j < list.Count); j++) {
                FileInfoBase sourceItem = list[j];
                // Source files always pass; source directories need the condition to match, here
                // against destinationPath.
                if ((!sourceItem.IsDirectory || (options.SearchCondition == null) || options.SearchCondition.Matches(sourceItem, destinationPath, true))) {
                    // Cancellation is checked once per admitted source item, before any work on
                    // it, so a copy already started is not interrupted by this check.
                    if ((destination.c_XYK() || source.c_XYK())) {
                        throw new FileSystemOperationCanceledException("The operation was canceled.", sourceItem);
                    }
                    // Recorded for every admitted source item whatever happens below, so the
                    // deletion pass keeps any destination item of the same name.
                    sourceItems.c_WD(sourceItem.Name, sourceItem);
                    string destinationFilePath = destination.CombinePath(destinationDirectory.OriginalPath, sourceItem.Name);
                    FileInfoBase destinationItem;
                    // A null destinationItem after this lookup is treated as the name being absent
                    // on the destination.
                    destinationItems.c_GE(sourceItem.Name, out destinationItem);
                    if ((destinationItem == null)) {
                        if (options.AllowCreation) {
                            if (sourceItem.IsFile) {
                                // A missing file is copied whole: offsets 0 on both sides, length
                                // -1, with destinationFilePath as target and no destination
                                // FileInfoBase.
                                source.CopyToSync(sourceItem, (string)null, 0, destination, (FileInfoBase)null, destinationFilePath, 0, -1, asyncOp);
                            }
                            else {
                                if ((sourceItem.IsDirectory && options.Recursive)) {
                                    // A missing directory is copied through c_SBM into
                                    // destinationDirectory's path with FileOverwriteMode.Overwrite
                                    // and symlinks skipped. When options.Recursive is false, a
                                    // missing directory is not created.
                                    TransferOptions transferOptions = new TransferOptions(false, options.Recursive, OptionValue.Auto, options.SearchCondition, FileOverwriteMode.Overwrite, SymlinksResolveAction.Skip);
                                    c_SBM(source, sourceItem.OriginalPath, true, (IEnumerable)null, destination, destinationDirectory.OriginalPath, transferOptions, 0, false, asyncOp);
                                }
                            }
                        }
                    }
                    else {
                        if (sourceItem.IsFile) {
                            // With AllowResuming false, existing files are never compared or
                            // rewritten, even when they differ.
                            if (!options.AllowResuming) {
                                continue;
                            }
                            // The comparer is needed only once an existing file pair is found, so
                            // a null comparer goes unnoticed until then and the exception stops
                            // the sync partway through.
                            FileComparer comparer = options.Comparer;
                            if ((comparer == null)) {
                                throw new FileSystemException("Comparer in SyncOptions is null.", FileSystemExceptionStatus.InvalidOperation);
                            }
                            ProgressFileItem progress = FileSystemTransferStatistics.c_BWK(asyncOp, source, sourceItem, null, null, 0, destination, destinationItem, null, null, 0, -1);
                            // Only the first comparison result, for destinationItem, is read. A
                            // result outside the three cases leaves the switch and the loop moves
                            // to the next item with no copy.
                            switch (comparer.Compare(sourceItem, new FileInfoBase[] { destinationItem })[0]) {
                                case FileComparisonResult.Equal:
                                    {
                                        continue;
                                    }
                                case FileComparisonResult.NotEqual:
                                    {
                                        // NotEqual rebuilds the progress item with no destination
                                        // FileInfoBase and offsets 0, so the file is written from
                                        // the start at destinationFilePath.
                                        progress = FileSystemTransferStatistics.c_BWK(asyncOp, source, sourceItem, null, null, 0, destination, null, destinationFilePath, null, 0, -1);
                                        CopyToSync(progress, asyncOp);
                                        continue;
                                    }
                                case FileComparisonResult.Resumable:
                                    {
                                        // Resumable uses the destination's current length as both
                                        // the source and destination offset. Example: a
                                        // 10,000-byte source and a 4,096-byte destination give
                                        // offsets of 4,096, so copying starts 4,096 bytes into
                                        // both files instead of at 0.
                                        progress = FileSystemTransferStatistics.c_BWK(asyncOp, source, sourceItem, null, null, destinationItem.Length, destination, null, destinationFilePath, null, destinationItem.Length, -1);
                                        CopyToSync(progress, asyncOp);
                                        continue;
                                    }
                            }
                        }
                        else {
                            // A directory present on both sides is synced by a recursive call with
                            // this pair as the new directories; options and the base paths carry
                            // over unchanged, one call frame per level of depth.
                            if ((sourceItem.IsDirectory && options.Recursive)) {
                                SyncDirectory(source, destination, destinationPath, sourceItem, modifiedDestinationPath, destinationItem, options, asyncOp);
                            }
                        }
                    }
                }
            }
            // Runs only after the whole source walk, so sourceItems is complete. Cancellation is
            // checked for each destination entry, including entries that end up kept.
            foreach (KeyValuePair<string, FileInfoBase> kvp in destinationItems) {
                FileInfoBase destItem = kvp.Value;
                if ((destination.c_XYK() || source.c_XYK())) {
                    throw new FileSystemOperationCanceledException("The operation was canceled.", destItem);
                }
                // Only names absent from the source pass are candidates. A source directory
                // filtered out by the condition is not in sourceItems, so its destination namesake
                // can still be deleted if it matches below.
                if (!sourceItems.c_ZD(destItem.Name)) {
                    // This check uses destinationPath, while admission into destinationItems used
                    // modifiedDestinationPath for directories.
                    if (((options.SearchCondition == null) || options.SearchCondition.Matches(destItem, destinationPath, true))) {
                        if (options.AllowDeletion) {
                            string itemPath = destItem.OriginalPath;
                            if (destItem.IsFile) {
                                // A file deletion builds a progress item with only the destination
                                // side filled and passes it, with the path, true, asyncOp and
                                // destination, to c_W3K through a new c_P2K.
                                ProgressFileItem deleteProgress = FileSystemTransferStatistics.c_BWK(asyncOp, destination, destItem, null, null, 0, null, null, null, null, 0, -1);
                                c_W3K(new c_P2K(itemPath, true, asyncOp, destination, deleteProgress));
                            }
                            else {
                                // Directories are removed with DeleteDirectory(itemPath, true)
                                // directly, with no progress item.
                                destination.DeleteDirectory(itemPath, true);
                            }
                        }
                    }
                }
            }
        }
    }
}

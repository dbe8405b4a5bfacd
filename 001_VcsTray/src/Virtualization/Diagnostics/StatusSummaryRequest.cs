/*
 * Defines four protobuf message types: one holding a root string, one holding seven unsigned
 * 64-bit counts and sizes, one holding a base path with a list of paths, and one holding a path, a
 * FileState and a file flag. Each type follows the same IMessage pattern.
 * MergeFrom(CodedInputStream) switches on the raw wire tag to fill fields. WriteTo emits only
 * non-default fields in field-number order, and CalculateSize must count exactly the bytes WriteTo
 * writes. Tags no case handles are kept in an UnknownFieldSet, so parsing and then writing again
 * carries them through.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using System;
using System.Diagnostics;

namespace Virtualization.Diagnostics
{
    #region Messages
    /// <summary>
    /// The get virtualizer summary request
    /// </summary>
    public sealed class StatusSummaryRequest : IMessage<StatusSummaryRequest>
    {
        /// <summary>
        /// Stays null until parsing meets an unhandled tag or a merge brings unknown fields in;
        /// every method that reads it checks for null first, and Equals treats two null sets as
        /// equal.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        /// <summary>
        /// ParseFrom builds a fresh instance through this factory and then fills it with
        /// MergeFrom(CodedInputStream), so the parameterless constructor must leave every field at
        /// its default.
        /// </summary>
        [DebuggerNonUserCode]
        public static MessageParser<StatusSummaryRequest> Parser { get; } = new MessageParser<StatusSummaryRequest>(() => new StatusSummaryRequest());

        [DebuggerNonUserCode]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Index 0 is this message's position in the DiagnosticsReflection file descriptor; the
            // indexes 0 to 3 in these four classes must follow the message order there.
            get { return DiagnosticsReflection.Descriptor.MessageTypes[0]; }
        }

        [DebuggerNonUserCode]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }
        /// <summary>
        /// The empty string is the proto3 default and counts as unset: WriteTo, CalculateSize,
        /// GetHashCode and MergeFrom all skip root_ when it is empty.
        /// </summary>
        private string root_ = "";

        [DebuggerNonUserCode]
        public StatusSummaryRequest() {
        }
        /// <summary>
        /// Strings are immutable, so sharing root_ is enough; the unknown set is cloned so that
        /// later changes to the copy do not reach the source.
        /// </summary>
        [DebuggerNonUserCode]
        public StatusSummaryRequest(StatusSummaryRequest other) : this() {
            root_ = other.root_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public StatusSummaryRequest Clone() {
            return new StatusSummaryRequest(this);
        }
	/// <summary>Field number for the "root" field.</summary>
	public const int RootFieldNumber = 1;

	[DebuggerNonUserCode]
	public string Root {
	    get { return root_; }
	    set {
		// CheckNotNull throws on null, so Root is never null; callers clear it by assigning an
		// empty string.
		root_ = ProtoPreconditions.CheckNotNull(value, "value");
	    }
	}

        [DebuggerNonUserCode]
        public override bool Equals(object other) {
            return Equals(other as StatusSummaryRequest);
        }

        [DebuggerNonUserCode]
        public bool Equals(StatusSummaryRequest other) {
            // Null gives false and the same reference gives true; otherwise Root is compared by
            // ordinal string equality, then the unknown sets.
            if (ReferenceEquals(other, null)) {
            return false;
            }
            if (ReferenceEquals(other, this)) {
            return true;
            }
            if (Root != other.Root) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode() {
            int hash = 1;
            // A default field is left out of the hash just as it is left off the wire; equal
            // messages hold the same values, so they still hash alike.
            if (Root.Length != 0) hash ^= Root.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString() {
            // Renders the message as JSON text for logs and debugging; WriteTo is what produces
            // the wire bytes.
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output) {
            if (Root.Length != 0) {
            // Tag 10 is (field 1 << 3) | wire type 2, length-delimited; WriteString follows it
            // with a varint byte count and the UTF-8 bytes.
            output.WriteRawTag(10);
            output.WriteString(Root);
            }
            if (_unknownFields != null) {
            _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize() {
            int size = 0;
            if (Root.Length != 0) {
            // One tag byte, because field numbers below 16 fit in one byte, plus
            // ComputeStringSize, which counts the length prefix and the UTF-8 bytes: Root "abc"
            // gives 1 + (1 + 3) = 5. This must stay in step with WriteTo.
            size += 1 + CodedOutputStream.ComputeStringSize(Root);
            }
            if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(StatusSummaryRequest other) {
            if (other == null) {
            return;
            }
            // Only a non-empty Root overwrites, so a merge can never clear this field; the unknown
            // fields of both sides are combined.
            if (other.Root.Length != 0) {
            Root = other.Root;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input) {
            uint tag;
            // ReadTag returns 0 at the end of the input, which ends the loop; if field 1 occurs
            // more than once, the last value read wins.
            while ((tag = input.ReadTag()) != 0) {
            switch(tag) {
            default:
                // Any tag not matched below, including field 1 sent with a different wire type, is
                // stored raw here and written back out by WriteTo.
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                break;
            case 10: {
                Root = input.ReadString();
                break;
            }
            }
            }
        }

    }

    /// <summary>
    /// The get virtualizer summary response
    /// </summary>
    public sealed class StatusSummaryResponse : IMessage<StatusSummaryResponse>
    {
        /// <summary>
        /// Same role as in the root-string message: null until an unmatched tag or a merge supplies
        /// unknown fields.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        public static MessageParser<StatusSummaryResponse> Parser { get; } = new MessageParser<StatusSummaryResponse>(() => new StatusSummaryResponse());

        [DebuggerNonUserCode]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Position 1 in the DiagnosticsReflection message list.
            get { return DiagnosticsReflection.Descriptor.MessageTypes[1]; }
        }

        [DebuggerNonUserCode]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        public StatusSummaryResponse() {
        }
        [DebuggerNonUserCode]
        public StatusSummaryResponse(StatusSummaryResponse other) : this() {
            // All seven fields are ulong values copied directly; only the unknown set needs its
            // own clone.
            virtualizedFileCount_ = other.virtualizedFileCount_;
            virtualizedDirectoryCount_ = other.virtualizedDirectoryCount_;
            hydratedFileCount_ = other.hydratedFileCount_;
            placeholderCount_ = other.placeholderCount_;
            modifedFileCount_ = other.modifedFileCount_;
            hydratedFileTotalSize_ = other.hydratedFileTotalSize_;
            virtualizedFileSize_ = other.virtualizedFileSize_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public StatusSummaryResponse Clone() {
            return new StatusSummaryResponse(this);
        }

        /// <summary>Field number for the "virtualizedFileCount" field.</summary>
        public const int VirtualizedFileCountFieldNumber = 1;

        /// <summary>
        /// Each of the seven counters defaults to 0, and 0 means the field is not sent.
        /// </summary>
        private ulong virtualizedFileCount_;

        [DebuggerNonUserCode]
        public ulong VirtualizedFileCount {
            get { return virtualizedFileCount_; }
            set {
                virtualizedFileCount_ = value;
            }
        }

        /// <summary>Field number for the "virtualizedDirectoryCount" field.</summary>
        public const int VirtualizedDirectoryCountFieldNumber = 2;

        private ulong virtualizedDirectoryCount_;

        [DebuggerNonUserCode]
        public ulong VirtualizedDirectoryCount {
            get { return virtualizedDirectoryCount_; }
            set {
                virtualizedDirectoryCount_ = value;
            }
        }

        /// <summary>Field number for the "hydratedFileCount" field.</summary>
        public const int HydratedFileCountFieldNumber = 3;

        private ulong hydratedFileCount_;

        [DebuggerNonUserCode]
        public ulong HydratedFileCount {
            get { return hydratedFileCount_; }
            set {
                hydratedFileCount_ = value;
            }
        }

        /// <summary>Field number for the "placeholderCount" field.</summary>
        public const int PlaceholderCountFieldNumber = 4;

        private ulong placeholderCount_;

        [DebuggerNonUserCode]
        public ulong PlaceholderCount {
            get { return placeholderCount_; }
            set {
                placeholderCount_ = value;
            }
        }

        /// <summary>Field number for the "modifedFileCount" field.</summary>
        public const int ModifedFileCountFieldNumber = 5;

        private ulong modifedFileCount_;

        [DebuggerNonUserCode]
        public ulong ModifedFileCount {
            get { return modifedFileCount_; }
            set {
                modifedFileCount_ = value;
            }
        }

        /// <summary>Field number for the "hydratedFileTotalSize" field.</summary>
        public const int HydratedFileTotalSizeFieldNumber = 6;

        private ulong hydratedFileTotalSize_;

        [DebuggerNonUserCode]
        public ulong HydratedFileTotalSize {
            get { return hydratedFileTotalSize_; }
            set {
                hydratedFileTotalSize_ = value;
            }
        }

        /// <summary>Field number for the "virtualizedFileSize" field.</summary>
        public const int VirtualizedFileSizeFieldNumber = 7;

        private ulong virtualizedFileSize_;

        [DebuggerNonUserCode]
        public ulong VirtualizedFileSize {
            get { return virtualizedFileSize_; }
            set {
                virtualizedFileSize_ = value;
            }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object other) {
            return Equals(other as StatusSummaryResponse);
        }

        [DebuggerNonUserCode]
        public bool Equals(StatusSummaryResponse other) {
            if (ReferenceEquals(other, null)) {
            return false;
            }
            if (ReferenceEquals(other, this)) {
            return true;
            }
            // Checks every counter in field-number order and returns at the first difference, then
            // compares the unknown sets.
            if (VirtualizedFileCount != other.VirtualizedFileCount) return false;
            if (VirtualizedDirectoryCount != other.VirtualizedDirectoryCount) return false;
            if (HydratedFileCount != other.HydratedFileCount) return false;
            if (PlaceholderCount != other.PlaceholderCount) return false;
            if (ModifedFileCount != other.ModifedFileCount) return false;
            if (HydratedFileTotalSize != other.HydratedFileTotalSize) return false;
            if (VirtualizedFileSize != other.VirtualizedFileSize) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode() {
            int hash = 1;
            // Zero counters are skipped so the hash matches the wire form; the XOR starts from 1.
            if (VirtualizedFileCount != 0UL) hash ^= VirtualizedFileCount.GetHashCode();
            if (VirtualizedDirectoryCount != 0UL) hash ^= VirtualizedDirectoryCount.GetHashCode();
            if (HydratedFileCount != 0UL) hash ^= HydratedFileCount.GetHashCode();
            if (PlaceholderCount != 0UL) hash ^= PlaceholderCount.GetHashCode();
            if (ModifedFileCount != 0UL) hash ^= ModifedFileCount.GetHashCode();
            if (HydratedFileTotalSize != 0UL) hash ^= HydratedFileTotalSize.GetHashCode();
            if (VirtualizedFileSize != 0UL) hash ^= VirtualizedFileSize.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output) {
            if (VirtualizedFileCount != 0UL) {
            // Tags 8 to 56 are the field numbers 1 to 7 shifted left by three with wire type 0
            // (varint): field 5 gives 5 << 3 = 40.
            output.WriteRawTag(8);
            // WriteUInt64 writes a base-128 varint at 7 bits per byte, so counts below 128 take
            // one byte and values near the ulong maximum take ten.
            output.WriteUInt64(VirtualizedFileCount);
            }
            if (VirtualizedDirectoryCount != 0UL) {
            output.WriteRawTag(16);
            output.WriteUInt64(VirtualizedDirectoryCount);
            }
            if (HydratedFileCount != 0UL) {
            output.WriteRawTag(24);
            output.WriteUInt64(HydratedFileCount);
            }
            if (PlaceholderCount != 0UL) {
            output.WriteRawTag(32);
            output.WriteUInt64(PlaceholderCount);
            }
            if (ModifedFileCount != 0UL) {
            output.WriteRawTag(40);
            output.WriteUInt64(ModifedFileCount);
            }
            if (HydratedFileTotalSize != 0UL) {
            output.WriteRawTag(48);
            output.WriteUInt64(HydratedFileTotalSize);
            }
            if (VirtualizedFileSize != 0UL) {
            output.WriteRawTag(56);
            output.WriteUInt64(VirtualizedFileSize);
            }
            // Unknown fields go after the known ones, so a parse-then-write round trip keeps them,
            // though not in their original position.
            if (_unknownFields != null) {
            _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize() {
            int size = 0;
            if (VirtualizedFileCount != 0UL) {
            // VirtualizedFileCount 300 needs two varint bytes, so this adds 1 + 2 = 3; a value of
            // 0 adds nothing because WriteTo skips it.
            size += 1 + CodedOutputStream.ComputeUInt64Size(VirtualizedFileCount);
            }
            if (VirtualizedDirectoryCount != 0UL) {
            size += 1 + CodedOutputStream.ComputeUInt64Size(VirtualizedDirectoryCount);
            }
            if (HydratedFileCount != 0UL) {
            size += 1 + CodedOutputStream.ComputeUInt64Size(HydratedFileCount);
            }
            if (PlaceholderCount != 0UL) {
            size += 1 + CodedOutputStream.ComputeUInt64Size(PlaceholderCount);
            }
            if (ModifedFileCount != 0UL) {
            size += 1 + CodedOutputStream.ComputeUInt64Size(ModifedFileCount);
            }
            if (HydratedFileTotalSize != 0UL) {
            size += 1 + CodedOutputStream.ComputeUInt64Size(HydratedFileTotalSize);
            }
            if (VirtualizedFileSize != 0UL) {
            size += 1 + CodedOutputStream.ComputeUInt64Size(VirtualizedFileSize);
            }
            if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(StatusSummaryResponse other) {
            if (other == null) {
            return;
            }
            // A 0 in other cannot be told from unset, so a merge replaces nonzero counters with
            // other's values but never resets one to 0 and never adds counts together.
            if (other.VirtualizedFileCount != 0UL) {
            VirtualizedFileCount = other.VirtualizedFileCount;
            }
            if (other.VirtualizedDirectoryCount != 0UL) {
            VirtualizedDirectoryCount = other.VirtualizedDirectoryCount;
            }
            if (other.HydratedFileCount != 0UL) {
            HydratedFileCount = other.HydratedFileCount;
            }
            if (other.PlaceholderCount != 0UL) {
            PlaceholderCount = other.PlaceholderCount;
            }
            if (other.ModifedFileCount != 0UL) {
            ModifedFileCount = other.ModifedFileCount;
            }
            if (other.HydratedFileTotalSize != 0UL) {
            HydratedFileTotalSize = other.HydratedFileTotalSize;
            }
            if (other.VirtualizedFileSize != 0UL) {
            VirtualizedFileSize = other.VirtualizedFileSize;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input) {
            uint tag;
            // Fields may arrive in any order and any may be absent; an absent counter keeps its
            // current value, which is 0 on a fresh instance.
            while ((tag = input.ReadTag()) != 0) {
            switch(tag) {
            default:
                // An unmatched tag, for example field 8 or a known field number with a non-varint
                // wire type, is kept raw rather than rejected.
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                break;
            case 8: {
                VirtualizedFileCount = input.ReadUInt64();
                break;
            }
            case 16: {
                VirtualizedDirectoryCount = input.ReadUInt64();
                break;
            }
            case 24: {
                HydratedFileCount = input.ReadUInt64();
                break;
            }
            case 32: {
                PlaceholderCount = input.ReadUInt64();
                break;
            }
            case 40: {
                ModifedFileCount = input.ReadUInt64();
                break;
            }
            case 48: {
                HydratedFileTotalSize = input.ReadUInt64();
                break;
            }
            case 56: {
                VirtualizedFileSize = input.ReadUInt64();
                break;
            }
            }
            }
        }

    }

    /// <summary>
    /// The get file status request
    /// </summary>
    public sealed class FileStatusRequest : IMessage<FileStatusRequest>
    {
        /// <summary>
        /// Null until parsing or merging brings in a tag this type does not handle.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        public static MessageParser<FileStatusRequest> Parser { get; } = new MessageParser<FileStatusRequest>(() => new FileStatusRequest());

        [DebuggerNonUserCode]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Position 2 in the DiagnosticsReflection message list.
            get { return DiagnosticsReflection.Descriptor.MessageTypes[2]; }
        }

        [DebuggerNonUserCode]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }
        /// <summary>
        /// Unset is the empty string, as with the other string fields.
        /// </summary>
        private string pathsRelativeTo_ = "";
        /// <summary>
        /// Readonly, created once and never null, so the Paths property exposes this same list for
        /// the object's whole lifetime.
        /// </summary>
        private readonly RepeatedField<string> paths_ = new RepeatedField<string>();

        [DebuggerNonUserCode]
        public FileStatusRequest() {
        }
        [DebuggerNonUserCode]
        public FileStatusRequest(FileStatusRequest other) : this() {
            pathsRelativeTo_ = other.pathsRelativeTo_;
            // Cloning the RepeatedField gives the copy its own list, so adding paths to one object
            // does not change the other.
            paths_ = other.paths_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public FileStatusRequest Clone() {
            return new FileStatusRequest(this);
        }
	/// <summary>Field number for the "pathsRelativeTo" field.</summary>
	public const int PathsRelativeToFieldNumber = 1;

	/// <summary>
	/// The relative to path
	/// </summary>
	[DebuggerNonUserCode]
	public string PathsRelativeTo {
	    get { return pathsRelativeTo_; }
	    set {
		// The same null rule as Root: assigning null throws, and an empty string clears the field.
		pathsRelativeTo_ = ProtoPreconditions.CheckNotNull(value, "value");
	    }
	}

	/// <summary>Field number for the "paths" field.</summary>
	public const int PathsFieldNumber = 2;
	/// <summary>
	/// The codec carries tag 18, which is field 2 with wire type 2; each path is written as its own
	/// tag, length and bytes, so three paths give three tags.
	/// </summary>
	private static readonly FieldCodec<string> _repeated_paths_codec
	    = FieldCodec.ForString(18);

	/// <summary>
	/// Paths to get status
	/// </summary>
	[DebuggerNonUserCode]
	public RepeatedField<string> Paths {
	    // There is no setter; callers change the contents by adding, removing or clearing entries
	    // on the returned list.
	    get { return paths_; }
	}

        [DebuggerNonUserCode]
        public override bool Equals(object other) {
            return Equals(other as FileStatusRequest);
        }

        [DebuggerNonUserCode]
        public bool Equals(FileStatusRequest other) {
            if (ReferenceEquals(other, null)) {
            return false;
            }
            if (ReferenceEquals(other, this)) {
            return true;
            }
            if (PathsRelativeTo != other.PathsRelativeTo) return false;
            // RepeatedField equality compares elements pairwise in order, so the same paths in a
            // different order make the messages unequal.
            if(!paths_.Equals(other.paths_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode() {
            int hash = 1;
            if (PathsRelativeTo.Length != 0) hash ^= PathsRelativeTo.GetHashCode();
            // The list is hashed even when empty, unlike the scalar fields, which are skipped at
            // their defaults.
            hash ^= paths_.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output) {
            if (PathsRelativeTo.Length != 0) {
            output.WriteRawTag(10);
            output.WriteString(PathsRelativeTo);
            }
            // Writes nothing for an empty list; ["a", "bc"] becomes 18 1 'a' 18 2 'b' 'c', which
            // is seven bytes.
            paths_.WriteTo(output, _repeated_paths_codec);
            if (_unknownFields != null) {
            _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize() {
            int size = 0;
            if (PathsRelativeTo.Length != 0) {
            size += 1 + CodedOutputStream.ComputeStringSize(PathsRelativeTo);
            }
            // Gives the same seven bytes for ["a", "bc"]: (1 + 1 + 1) + (1 + 1 + 2).
            size += paths_.CalculateSize(_repeated_paths_codec);
            if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(FileStatusRequest other) {
            if (other == null) {
            return;
            }
            // A non-empty PathsRelativeTo in other replaces this one; an empty one leaves it as it
            // is.
            if (other.PathsRelativeTo.Length != 0) {
            PathsRelativeTo = other.PathsRelativeTo;
            }
            // Appends other's paths after the existing ones and keeps duplicates, so the list
            // grows on every merge instead of being replaced.
            paths_.Add(other.paths_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
            switch(tag) {
            default:
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                break;
            case 10: {
                // As with the other scalars, a later occurrence of tag 10 overwrites an earlier
                // one.
                PathsRelativeTo = input.ReadString();
                break;
            }
            case 18: {
                // Each occurrence of tag 18 adds one string, so paths spread through the input
                // gather in the order they were read.
                paths_.AddEntriesFrom(input, _repeated_paths_codec);
                break;
            }
            }
            }
        }

    }

    /// <summary>
    /// The file status entry
    /// </summary>
    public sealed class FileStatusEntry : IMessage<FileStatusEntry>
    {
        /// <summary>
        /// Null until an unmatched tag is read or a merge supplies unknown fields.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        public static MessageParser<FileStatusEntry> Parser { get; } = new MessageParser<FileStatusEntry>(() => new FileStatusEntry());

        [DebuggerNonUserCode]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Position 3 in the DiagnosticsReflection message list.
            get { return DiagnosticsReflection.Descriptor.MessageTypes[3]; }
        }

        [DebuggerNonUserCode]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }
        private string path_ = "";
        /// <summary>
        /// FileState.Virtual is the starting value and acts as this field's default everywhere: it
        /// is not written, not hashed and not copied by MergeFrom.
        /// </summary>
        private FileState state_ = FileState.Virtual;

        [DebuggerNonUserCode]
        public FileStatusEntry() {
        }
        [DebuggerNonUserCode]
        public FileStatusEntry(FileStatusEntry other) : this() {
            path_ = other.path_;
            state_ = other.state_;
            // isFile_ is declared further down, but its field initializer still runs before this
            // constructor body, so copying it here is valid.
            isFile_ = other.isFile_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public FileStatusEntry Clone() {
            return new FileStatusEntry(this);
        }
	/// <summary>Field number for the "path" field.</summary>
	public const int PathFieldNumber = 1;

	/// <summary>
	/// The path
	/// </summary>
	[DebuggerNonUserCode]
	public string Path {
	    get { return path_; }
	    set {
		// Path follows the same rule as the other strings: null throws, and empty means unset.
		path_ = ProtoPreconditions.CheckNotNull(value, "value");
	    }
	}

	/// <summary>Field number for the "state" field.</summary>
	public const int StateFieldNumber = 2;

	/// <summary>
	/// The state
	/// </summary>
	[DebuggerNonUserCode]
	public FileState State {
	    get { return state_; }
	    set {
		state_ = value;
	    }
	}

	/// <summary>Field number for the "isFile" field.</summary>
	public const int IsFileFieldNumber = 3;

	/// <summary>
	/// false is the default and is never put on the wire.
	/// </summary>
	private bool isFile_;
	[DebuggerNonUserCode]
	public bool IsFile {
	    get { return isFile_; }
	    set {
		isFile_ = value;
	    }
	}

        [DebuggerNonUserCode]
        public override bool Equals(object other) {
            return Equals(other as FileStatusEntry);
        }

        [DebuggerNonUserCode]
        public bool Equals(FileStatusEntry other) {
            if (ReferenceEquals(other, null)) {
            return false;
            }
            if (ReferenceEquals(other, this)) {
            return true;
            }
            // Path, State and IsFile are compared in that order, then the unknown sets.
            if (Path != other.Path) return false;
            if (State != other.State) return false;
            if (IsFile != other.IsFile) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode() {
            int hash = 1;
            if (Path.Length != 0) hash ^= Path.GetHashCode();
            // Virtual and false are skipped so the hash follows the same default rules as WriteTo.
            if (State != FileState.Virtual) hash ^= State.GetHashCode();
            if (IsFile != false) hash ^= IsFile.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output) {
            if (Path.Length != 0) {
            output.WriteRawTag(10);
            output.WriteString(Path);
            }
            if (State != FileState.Virtual) {
            // Tag 16 is field 2 with wire type 0; WriteEnum writes the enum's integer value as a
            // varint.
            output.WriteRawTag(16);
            output.WriteEnum((int) State);
            }
            if (IsFile != false) {
            // Tag 24 is field 3 with varint wire type; only true reaches this line.
            output.WriteRawTag(24);
            output.WriteBool(IsFile);
            }
            if (_unknownFields != null) {
            _unknownFields.WriteTo(output);
            }
        }

        [DebuggerNonUserCode]
        public int CalculateSize() {
            int size = 0;
            if (Path.Length != 0) {
            size += 1 + CodedOutputStream.ComputeStringSize(Path);
            }
            if (State != FileState.Virtual) {
            // ComputeEnumSize counts the varint bytes of the enum's integer value; the extra 1 is
            // the tag byte.
            size += 1 + CodedOutputStream.ComputeEnumSize((int) State);
            }
            if (IsFile != false) {
            // One tag byte plus one byte for the bool varint, which for true is always a single
            // byte.
            size += 1 + 1;
            }
            if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(FileStatusEntry other) {
            if (other == null) {
            return;
            }
            if (other.Path.Length != 0) {
            Path = other.Path;
            }
            // A merge cannot move State back to Virtual or IsFile back to false, because those
            // defaults in other are skipped.
            if (other.State != FileState.Virtual) {
            State = other.State;
            }
            if (other.IsFile != false) {
            IsFile = other.IsFile;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
            switch(tag) {
            default:
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                break;
            case 10: {
                Path = input.ReadString();
                break;
            }
            case 16: {
                // The integer is cast to FileState without a range check, so a number FileState
                // does not name is still stored and written back unchanged.
                State = (FileState) input.ReadEnum();
                break;
            }
            case 24: {
                // ReadBool reads a varint and treats any nonzero value as true.
                IsFile = input.ReadBool();
                break;
            }
            }
            }
        }

    }

    #endregion
}

/*
 * Assembles the diagnostics schema in code as a FileDescriptorProto, serializes it and hands the
 * bytes to FileDescriptor.FromGeneratedCode together with the CLR enum, the message classes and
 * their parsers. Message, Field and Repeated are small builders: every field starts as optional,
 * and Repeated relabels one in place. The result is built once, when the class is first used, into
 * mDescriptor, which Descriptor returns. Names, field numbers and the property-name lists below
 * must stay in step with the hand-written message classes.
 */
using Google.Protobuf;
using Google.Protobuf.Reflection;

using FieldType = Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type;
using FieldLabel = Google.Protobuf.Reflection.FieldDescriptorProto.Types.Label;

namespace Virtualization.Diagnostics
{
    /// <summary>
    /// Descriptor of diagnostics.proto, whose message classes (StatusSummaryRequest.cs) and
    /// enum (FileState.cs) are written out by hand rather than generated. It is built from the
    /// same schema as that .proto file, so the type names that travel in Any messages agree.
    /// </summary>
    public static class DiagnosticsReflection
    {
        public static FileDescriptor Descriptor
        {
            get { return mDescriptor; }
        }

        /// <summary>
        /// Message order matters here: the nested GeneratedClrTypeInfo array further down is
        /// matched to these message types by position, so StatusSummaryRequest,
        /// StatusSummaryResponse, FileStatusRequest and FileStatusEntry must keep the same order in
        /// both places.
        /// </summary>
        static FileDescriptor BuildDescriptor()
        {
            FileDescriptorProto file = new FileDescriptorProto();
            file.Name = "Virtualization/Diagnostics/diagnostics.proto";
            file.Package = "Virtualization.Diagnostics";
            file.Syntax = "proto3";

            // proto3 requires the first enum value to be zero, which Virtual provides.
            EnumDescriptorProto fileState = new EnumDescriptorProto();
            fileState.Name = "FileState";
            fileState.Value.Add(new EnumValueDescriptorProto { Name = "Virtual", Number = 0 });
            file.EnumType.Add(fileState);

            file.MessageType.Add(Message("StatusSummaryRequest",
                Field("root", 1, FieldType.String)));
            file.MessageType.Add(Message("StatusSummaryResponse",
                Field("virtualized_file_count", 1, FieldType.Uint64),
                Field("virtualized_directory_count", 2, FieldType.Uint64),
                Field("hydrated_file_count", 3, FieldType.Uint64),
                Field("placeholder_count", 4, FieldType.Uint64),
                Field("modifed_file_count", 5, FieldType.Uint64),
                Field("hydrated_file_total_size", 6, FieldType.Uint64),
                Field("virtualized_file_size", 7, FieldType.Uint64)));
            file.MessageType.Add(Message("FileStatusRequest",
                Field("paths_relative_to", 1, FieldType.String),
                Repeated(Field("paths", 2, FieldType.String))));

            // An enum field needs its type named in full, with the leading dot, because Field only
            // sets the scalar kind Enum.
            FieldDescriptorProto state = Field("state", 2, FieldType.Enum);
            state.TypeName = ".Virtualization.Diagnostics.FileState";
            file.MessageType.Add(Message("FileStatusEntry",
                Field("path", 1, FieldType.String),
                state,
                Field("is_file", 3, FieldType.Bool)));

            // Each property-name array lists the C# properties in the order the fields were added
            // above, so for FileStatusEntry the second field, state, maps to State. The file has
            // no dependencies, and the typeof(FileState) entry ties the FileState enum descriptor
            // to the C# enum.
            return FileDescriptor.FromGeneratedCode(
                file.ToByteArray(),
                new FileDescriptor[] { },
                new GeneratedClrTypeInfo(
                    new System.Type[] { typeof(FileState) },
                    null,
                    new GeneratedClrTypeInfo[]
                    {
                        new GeneratedClrTypeInfo(typeof(StatusSummaryRequest),
                            StatusSummaryRequest.Parser,
                            new string[] { "Root" }, null, null, null, null),
                        new GeneratedClrTypeInfo(typeof(StatusSummaryResponse),
                            StatusSummaryResponse.Parser,
                            new string[] {
                                "VirtualizedFileCount", "VirtualizedDirectoryCount",
                                "HydratedFileCount", "PlaceholderCount", "ModifedFileCount",
                                "HydratedFileTotalSize", "VirtualizedFileSize" },
                            null, null, null, null),
                        new GeneratedClrTypeInfo(typeof(FileStatusRequest),
                            FileStatusRequest.Parser,
                            new string[] { "PathsRelativeTo", "Paths" }, null, null, null, null),
                        new GeneratedClrTypeInfo(typeof(FileStatusEntry),
                            FileStatusEntry.Parser,
                            new string[] { "Path", "State", "IsFile" }, null, null, null, null),
                    }));
        }

        static DescriptorProto Message(string name, params FieldDescriptorProto[] fields)
        {
            DescriptorProto result = new DescriptorProto();
            result.Name = name;
            result.Field.Add(fields);
            return result;
        }

        static FieldDescriptorProto Field(string name, int number, FieldType type)
        {
            FieldDescriptorProto result = new FieldDescriptorProto();
            result.Name = name;
            result.Number = number;
            result.Type = type;
            // Plain proto3 fields carry the Optional label; Repeated overwrites it when a field
            // holds a list, as paths does.
            result.Label = FieldLabel.Optional;
            return result;
        }

        static FieldDescriptorProto Repeated(FieldDescriptorProto field)
        {
            field.Label = FieldLabel.Repeated;
            return field;
        }

        /// <summary>
        /// Built by the static initializer on first use of the class; an error in BuildDescriptor
        /// surfaces as a TypeInitializationException on every later access.
        /// </summary>
        static readonly FileDescriptor mDescriptor = BuildDescriptor();
    }
}

/*
 * Converts between a System.Guid and the 16 raw bytes of a row field at a pointer; writing throws
 * NotSupportedException if TryWriteBytes rejects the span.
 */
namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    public static class RowGuid
    {
        public static unsafe System.Guid FromRowField(byte* rowGuidField)
        {
            return new System.Guid(new System.ReadOnlySpan<byte>(rowGuidField, 16));
        }

        public static unsafe void ToRowField(System.Guid guid, byte* rowGuidField)
        {
            if (guid.TryWriteBytes(new System.Span<byte>(rowGuidField, 16)))
                return;

            throw new System.NotSupportedException("Guid cannot be written");
        }
    }
}

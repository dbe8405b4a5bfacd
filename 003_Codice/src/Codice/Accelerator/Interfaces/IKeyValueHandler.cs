/*
 * Every call is scoped by organization and namespace name and carries the caller's SEID. Keys are
 * UInt128 values mapped to ValueInfo entries, while the value bytes travel separately in
 * DataPacket objects; the WithData methods do the key lookup or storage and the data transfer in
 * one call.
 */
using System;
using System.Collections.Generic;

using Codice.Accelerator.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.Accelerator.Interfaces
{
    /// <summary>
    /// The server's key-value store, as KeyValueHandlerStub calls it.
    /// </summary>
    public interface IKeyValueHandler
    {
        List<ValueInfo> GetKeyValues(
            string organization, string namespaceName, List<UInt128> keys, SEID user);

        /// <summary>
        /// Fetches data by value id rather than by key, such as the ids in the ValueInfo entries
        /// returned by GetKeyValues.
        /// </summary>
        DataPacket GetValuesData(
            string organization, string namespaceName,
            List<uint> ids, List<ulong> segments, SEID user);

        List<uint> GetNewValueIds(
            string organization, string namespaceName, int count, SEID user);

        void SetValuesData(
            string organization, string namespaceName, DataPacket packet, SEID user);

        void SetKeyValues(
            string organization, string namespaceName,
            List<UInt128> keys, List<ValueInfo> values, SEID user);

        void DeleteKeys(
            string organization, string namespaceName, List<UInt128> keys, SEID user);

        /// <summary>
        /// Keys, sizes and hashes are parallel lists here; sizes are int, while ValueInfo.Size is
        /// long.
        /// </summary>
        void SetKeyValuesWithData(
            string organization, string namespaceName,
            List<UInt128> keys, List<int> sizes, List<ulong> hashes,
            DataPacket packet, SEID user);

        ValuesInfosWithData GetKeyValuesWithData(
            string organization, string namespaceName, List<UInt128> keys, SEID user);
    }
}

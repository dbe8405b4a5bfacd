/*
 * Ranks every other file-index position by the engine's score against a target position and
 * returns the highest-scoring ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace VcsTray.Vfs.Ml
{
    /// <summary>
    /// Run this once the model has been trained to get recommended items
    /// given an existing input item. 
    /// </summary>
    internal static class QueryFiles
    {
        /// <summary>
        /// An empty index gives an empty list. Otherwise scores are sorted descending and the first
        /// maxResultCount keys are kept; e.g. scores {0: 0.2, 3: 0.9} with a limit of 1 give [3].
        /// </summary>
        internal static List<uint> GetBest(
            FilePredictionEngine engine, uint indexCount, uint targetFileIndex, int maxResultCount)
        {
            if (indexCount == 0)
                return new List<uint>();

            return GetScores(engine, indexCount, targetFileIndex)
                .OrderByDescending(e => e.Value)
                .Select(e => e.Key)
                .Take(maxResultCount)
                .ToList();
        }

        /// <summary>
        /// Scores each pair (target, i) for i from 0 to indexCount - 1, skipping the target itself
        /// and any NaN score, so those positions never appear in the results. One Features instance
        /// is reused for every call.
        /// </summary>
        private static Dictionary<uint, float> GetScores(FilePredictionEngine engine, uint indexCount, uint targetFileIndex)
        {
            var distanceResults = new Dictionary<uint, float>();

            var features = new FilePredictionEngine.Features();

            for (uint i = 0; i < indexCount; i++)
            {
                if (i == targetFileIndex) continue;

                features.FirstKey = targetFileIndex;
                features.SecondKey = i;

                float score = engine.Predict(features);
                if (float.IsNaN(score)) continue;

                distanceResults.Add(i, score);
            }

            return distanceResults;
        }
    }
}

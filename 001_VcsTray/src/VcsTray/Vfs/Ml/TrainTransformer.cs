/*
 * Builds and fits a one-class matrix factorization model over pairs of uint keys. Both key columns
 * are first mapped to key-type columns with contiguous indices, which the trainer needs. The
 * fitted chain holds both mappings and the model, so data used with it needs FirstKey, SecondKey
 * and Label columns.
 */
using System;
using System.Reflection;

using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;

namespace VcsTray.Vfs.Ml
{
    internal static class TrainTransformer
    {
        /// <summary>
        /// Row shape for training data; the property names are the column names that Train reads.
        /// </summary>
        [Obfuscation(Exclude = true)]
        internal class TrainingRow
        {
            public uint FirstKey { get; set; }
            public uint SecondKey { get; set; }
            public float Label { get; set; }
        }

        internal static ITransformer Train(MLContext context, IDataView trainingView)
        {
            TransformsCatalog.ConversionTransforms conversion = context.Transforms.Conversion;
            var recomendation = context.Recommendation().Trainers;

            // Convert input columns to a valid range
            var mapTransformer = conversion.MapValueToKey(EncodedFirstKey, "FirstKey")
                .Append(conversion.MapValueToKey(EncodedSecondKey, "SecondKey"));

            // Train our model
            MatrixFactorizationTrainer.Options options = new()
            {
                Quiet = true,
                MatrixColumnIndexColumnName = EncodedFirstKey,
                MatrixRowIndexColumnName = EncodedSecondKey,
                LabelColumnName = "Label",
                LossFunction = MatrixFactorizationTrainer.LossFunctionType.SquareLossOneClass,
                Alpha = 0.01,
                Lambda = 0.025
            };

            // SquareLossOneClass treats the data as observed pairs only. Alpha weights the implied
            // entries for unseen pairs, and Lambda is the regularization strength.
            MatrixFactorizationTrainer trainer = recomendation.MatrixFactorization(options);

            var recomendationTransformer = mapTransformer.Append(trainer);
            // Fit learns the value-to-key dictionaries and the factorization from the same
            // training view.
            return recomendationTransformer.Fit(trainingView);
        }

        /// <summary>
        /// Names of the intermediate key columns. The trainer options must use the same names that
        /// the mappings produce.
        /// </summary>
        const string EncodedFirstKey = "EncodedFirstKey";
        const string EncodedSecondKey = "EncodedSecondKey";
    }
}

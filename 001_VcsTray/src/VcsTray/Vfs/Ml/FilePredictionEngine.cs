/*
 * Wraps an ML.NET prediction engine built from a trained transformer. It takes a pair of uint keys
 * and returns the model's score for them, and Dispose releases the wrapped engine.
 */
using System;

using Microsoft.ML;

using Reflection = System.Reflection;

namespace VcsTray.Vfs.Ml
{
    internal class FilePredictionEngine : IDisposable
    {
        /// <summary>
        /// ML.NET binds these properties to the model's input and output columns by name, so the
        /// property names must match the model's schema.
        /// </summary>
        [Reflection.ObfuscationAttribute(Exclude = true)]
        internal class Features
        {
            public uint FirstKey { get; set; }
            public uint SecondKey { get; set; }
        }

        [Reflection.ObfuscationAttribute(Exclude = true)]
        class Prediction
        {
            public float Score { get; set; }
        }

        internal FilePredictionEngine(MLContext mlContext, ITransformer transformer)
        {
            mEngine = mlContext.Model
                .CreatePredictionEngine<Features, Prediction>(transformer);
        }

        internal float Predict(Features features)
        {
            return mEngine.Predict(features).Score;
        }

        public void Dispose()
        {
            mEngine.Dispose();
        }

        readonly PredictionEngine<Features, Prediction> mEngine;
    }
}

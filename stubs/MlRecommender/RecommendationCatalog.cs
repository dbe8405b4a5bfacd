// Stand-in for the catalog of Microsoft.ML.Recommender (not served by the registry):
// MLContext.Recommendation().Trainers.MatrixFactorization(options), as the real package spells it.
using Microsoft.ML.Trainers;

namespace Microsoft.ML
{
    public static class RecommendationCatalogExtensions
    {
        public static RecommendationCatalog Recommendation(this MLContext context)
        {
            return new RecommendationCatalog(context);
        }
    }

    public sealed class RecommendationCatalog
    {
        public readonly RecommendationTrainers Trainers;

        internal RecommendationCatalog(MLContext context)
        {
            Trainers = new RecommendationTrainers(context);
        }

        public sealed class RecommendationTrainers
        {
            internal RecommendationTrainers(MLContext context)
            {
                mContext = context;
            }

            /// <summary>
            /// ML.NET also has an overload that takes the label and index column names; only the
            /// options overload exists here.
            /// </summary>
            public MatrixFactorizationTrainer MatrixFactorization(
                MatrixFactorizationTrainer.Options options)
            {
                return new MatrixFactorizationTrainer(mContext, options);
            }

            readonly MLContext mContext;
        }
    }
}

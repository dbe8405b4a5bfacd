// Stand-in for the matrix-factorization trainer of Microsoft.ML.Recommender (not served by the
// registry). A one-class matrix factorization learns a latent vector for each matrix row and
// column, so that their dot product scores how likely a pair is. The field-aware factorization
// machine of the served Microsoft.ML learns the same dot product between two one-hot fields
// (plus a bias per key), so the training is handed on to it: the pairs given are the positive
// examples, and pairs not given are drawn as negative ones, as many as their weight Alpha in the
// one-class loss makes them count. The transformer it returns saves and loads like any other ML.NET model and
// writes the pair's score into the Score column.
using System;
using System.Collections.Generic;

using Microsoft.ML.Data;

namespace Microsoft.ML.Trainers
{
    public sealed class MatrixFactorizationTrainer : IEstimator<ITransformer>
    {
        public enum LossFunctionType
        {
            SquareLossRegression = 0,
            SquareLossOneClass = 12
        }

        public sealed class Options
        {
            public string MatrixColumnIndexColumnName;
            public string MatrixRowIndexColumnName;
            public string LabelColumnName = "Label";
            public LossFunctionType LossFunction = LossFunctionType.SquareLossRegression;
            public double Alpha = 0.0001;
            public double Lambda = 0.1;
            public bool Quiet;
        }

        internal MatrixFactorizationTrainer(MLContext context, Options options)
        {
            mContext = context;
            mOptions = options;
        }

        public ITransformer Fit(IDataView input)
        {
            List<Pair> pairs = ReadPairs(
                input,
                out KeyDataViewType rowType,
                out KeyDataViewType columnType);

            AddNegativePairs(pairs, rowType, columnType);

            return BuildEstimator().Fit(LoadPairs(pairs, rowType, columnType));
        }

        /// <summary>
        /// The factorization machine checks its schema on pair data, with a label that is not
        /// part of the output.
        /// </summary>
        public SchemaShape GetOutputSchema(SchemaShape inputSchema)
        {
            return mContext.Transforms.Conversion
                .ConvertType(PAIR_LABEL, mOptions.LabelColumnName, DataKind.Boolean)
                .Append(BuildEstimator())
                .Append(mContext.Transforms.DropColumns(PAIR_LABEL))
                .GetOutputSchema(inputSchema);
        }

        IDataView LoadPairs(
            List<Pair> pairs,
            KeyDataViewType rowType,
            KeyDataViewType columnType)
        {
            SchemaDefinition definition = SchemaDefinition.Create(typeof(Pair));
            definition[nameof(Pair.Row)].ColumnType = rowType;
            definition[nameof(Pair.Row)].ColumnName = mOptions.MatrixRowIndexColumnName;
            definition[nameof(Pair.Column)].ColumnType = columnType;
            definition[nameof(Pair.Column)].ColumnName = mOptions.MatrixColumnIndexColumnName;

            return mContext.Data.LoadFromEnumerable(pairs, definition);
        }

        IEstimator<ITransformer> BuildEstimator()
        {
            FieldAwareFactorizationMachineTrainer.Options machineOptions =
                new FieldAwareFactorizationMachineTrainer.Options();
            machineOptions.FeatureColumnName = ROW_VECTOR;
            machineOptions.ExtraFeatureColumns = new string[] { COLUMN_VECTOR };
            machineOptions.LabelColumnName = PAIR_LABEL;
            machineOptions.LatentDimension = APPROXIMATION_RANK;
            machineOptions.NumberOfIterations = NUMBER_OF_ITERATIONS;
            machineOptions.LambdaLatent = (float)mOptions.Lambda;
            machineOptions.LambdaLinear = (float)mOptions.Lambda;
            machineOptions.Verbose = !mOptions.Quiet;

            return mContext.Transforms.Conversion
                .MapKeyToVector(ROW_VECTOR, mOptions.MatrixRowIndexColumnName)
                .Append(mContext.Transforms.Conversion.MapKeyToVector(
                    COLUMN_VECTOR, mOptions.MatrixColumnIndexColumnName))
                .Append(mContext.BinaryClassification.Trainers
                    .FieldAwareFactorizationMachine(machineOptions));
        }

        List<Pair> ReadPairs(
            IDataView input,
            out KeyDataViewType rowType,
            out KeyDataViewType columnType)
        {
            DataViewSchema.Column row = input.Schema[mOptions.MatrixRowIndexColumnName];
            DataViewSchema.Column column = input.Schema[mOptions.MatrixColumnIndexColumnName];
            DataViewSchema.Column label = input.Schema[mOptions.LabelColumnName];

            rowType = (KeyDataViewType)row.Type;
            columnType = (KeyDataViewType)column.Type;

            List<Pair> result = new List<Pair>();

            using (DataViewRowCursor cursor = input.GetRowCursor(new[] { row, column, label }))
            {
                ValueGetter<uint> getRow = cursor.GetGetter<uint>(row);
                ValueGetter<uint> getColumn = cursor.GetGetter<uint>(column);
                ValueGetter<float> getLabel = cursor.GetGetter<float>(label);

                uint rowKey = 0;
                uint columnKey = 0;
                float labelValue = 0;

                while (cursor.MoveNext())
                {
                    getRow(ref rowKey);
                    getColumn(ref columnKey);
                    getLabel(ref labelValue);

                    // Key 0 is the missing value: the pair names no row or column.
                    if (rowKey == 0 || columnKey == 0)
                        continue;

                    result.Add(new Pair
                    {
                        Row = rowKey,
                        Column = columnKey,
                        Label = labelValue > 0
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// The one-class loss counts every pair not given as a zero of weight Alpha, so together
        /// they weigh as Alpha times their number: that many are drawn at random (never more than
        /// the pairs given), each of weight 1 as the given ones.
        /// </summary>
        void AddNegativePairs(
            List<Pair> pairs,
            KeyDataViewType rowType,
            KeyDataViewType columnType)
        {
            if (mOptions.LossFunction != LossFunctionType.SquareLossOneClass)
                return;

            HashSet<(uint, uint)> given = new HashSet<(uint, uint)>();
            foreach (Pair pair in pairs)
                given.Add((pair.Row, pair.Column));

            double allPairs = (double)rowType.Count * columnType.Count;
            double notGiven = allPairs - given.Count;
            int toDraw = (int)Math.Min(given.Count, Math.Ceiling(mOptions.Alpha * notGiven));

            if (toDraw <= 0)
                return;

            Random random = new Random(RANDOM_SEED);
            HashSet<(uint, uint)> drawn = new HashSet<(uint, uint)>();

            while (drawn.Count < toDraw)
            {
                uint rowKey = (uint)random.NextInt64(1, (long)rowType.Count + 1);
                uint columnKey = (uint)random.NextInt64(1, (long)columnType.Count + 1);

                if (given.Contains((rowKey, columnKey)) || !drawn.Add((rowKey, columnKey)))
                    continue;

                pairs.Add(new Pair
                {
                    Row = rowKey,
                    Column = columnKey,
                    Label = false
                });
            }
        }

        class Pair
        {
            public uint Row { get; set; }
            public uint Column { get; set; }

            [ColumnName(PAIR_LABEL)]
            public bool Label { get; set; }
        }

        readonly MLContext mContext;
        readonly Options mOptions;

        const string ROW_VECTOR = "MatrixFactorizationRowVector";
        const string COLUMN_VECTOR = "MatrixFactorizationColumnVector";
        const string PAIR_LABEL = "MatrixFactorizationPairLabel";
        const int APPROXIMATION_RANK = 8;
        const int NUMBER_OF_ITERATIONS = 20;
        const int RANDOM_SEED = 1;
    }
}

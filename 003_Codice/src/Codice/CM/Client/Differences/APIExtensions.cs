/*
 * Declares the contracts the diff code works through: sequences compared element by element, a
 * size check and a download step for big files, callbacks for clicks on a summary line and for a
 * change of comparison method, a text-width measurer, and lines that cache their precalculated
 * words.
 */
namespace Codice.CM.Client.Differences
{
    public interface IDiffComparable
    {
        int NumElements { get; }
        object GetElement(int index);
        /// <summary>
        /// Takes an IDiffComparable rather than object, so it overloads object.Equals instead of
        /// overriding it.
        /// </summary>
        bool Equals(IDiffComparable file);
    }

    public interface IFileDiffComparable : IDiffComparable
    {
        int Size { get; }
    }

    public interface IBigFileChecker
    {
        bool IsBigFile(string extension, long size);
    }

    public interface IBigFileDownloader
    {
        void DownloadFiles(Graphic.DiffViewerData data, System.Text.Encoding defaultEncoding);
        bool ContainsPath(Graphic.EntryData entry);
        bool TryGetDownloadSize(Graphic.EntryData entry, out long size);
    }

    public interface IDiffSummaryListener
    {
        void Clicked(int line);
    }

    public interface IStringMeasurer
    {
        float GetTextWidth(string s);
    }

    public interface IDiffLine
    {
        void CachePrecalculatedWords(LineComparable line);
        LineComparable GetPrecalculatedWords();
        void CleanPrecalculatedWords();
        string Content { get; }
    }

    public interface IComparisonMethodListener
    {
        void OnComparisonMethodChanged(ComparisonMethodTypes comparisonMethod);
    }
}

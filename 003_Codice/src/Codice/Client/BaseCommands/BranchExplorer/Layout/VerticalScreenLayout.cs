/*
 * A DefaultScreenLayout variant that adds no extra canvas width and draws every changeset as a
 * 36×36 rectangle.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    internal class VerticalScreenLayout : DefaultScreenLayout
    {
        public VerticalScreenLayout(BrExLayout layout) : base(layout)
        {
        }

        protected override int GetExtraWidth()
        {
            return 0;
        }

        /// <summary>
        /// With size and correction both 36, extra is 0, so the rectangle stays at x, y and is 36
        /// wide and 36 high.
        /// </summary>
        protected override BrExRectangle GetChangesetRectangle(int x, int y)
        {
            int size = 36;
            int correction = 36;
            int extra = (size - correction) / 2;
            return new BrExRectangle(
                x + extra,
                y - extra,
                size,
                correction);
        }
    }
}

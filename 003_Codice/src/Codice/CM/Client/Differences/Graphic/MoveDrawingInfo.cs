/*
 * Groups the regions, inside-line regions and XDiff icons used to draw moved content. The
 * constructor creates empty collections but leaves XDiffIconsData at its struct default.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class MoveDrawingInfo
    {
        public DiffRegions DiffRegions;
        public DiffRegions Regions;
        public DiffInsideLineRegions InsideLineRegions;
        public List<XDiffIcon> XDiffIcons;
        public XDiffIconsData XDiffIconsData;

        public MoveDrawingInfo()
        {
            Regions = new DiffRegions();
            DiffRegions = new DiffRegions();
            InsideLineRegions = new DiffInsideLineRegions();
            XDiffIcons = new List<XDiffIcon>();
        }
    }
}

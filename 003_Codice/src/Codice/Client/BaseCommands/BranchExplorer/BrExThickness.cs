/*
 * Line widths used when drawing explorer elements; InfoBorder alone is a static field rather than
 * a constant, so it can be changed at runtime.
 */
namespace Codice.Client.BaseCommands.BranchExplorer
{
    public static class BrExThickness
    {
        public const float CHANGESET_THICKNESS = 3f;
        public const float CHANGESET_HEAD_THICKNESS = 1.5f;
        public const float BRANCH_THICKNESS = 1.5f;
        public const float EDITION_BRANCH_THICKNESS = 2f;
        public const float LINK_THICKNESS = 2f;
        public const float INTERVAL_THICKNESS = 8f;
        public static float InfoBorder = 1f;
    };
}

/*
 * Answers whether a flavor is Plastic, the full GUI, rather than Gluon.
 */
namespace PlasticGui
{
    public static class PlasticFlavorExtensions
    {
        public static bool IsPlastic(this PlasticFlavor flavor)
        {
            return flavor == PlasticFlavor.Plastic;
        }
    }
}

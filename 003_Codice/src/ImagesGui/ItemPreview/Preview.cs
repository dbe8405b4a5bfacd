/*
 * Pairs a generated image with its formatted properties text. Both are set once in the
 * constructor.
 */
namespace ImagesGui.ItemPreview
{
    public class Preview<T>
    {
        public T Image { get; private set;}

        public string Properties { get; private set; }

        public Preview(T image, string properties)
        {
            Image = image;
            Properties = properties;
        }
    }
}

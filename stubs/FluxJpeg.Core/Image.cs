// Stand-in for the FJCore JPEG library (FluxJpeg.Core), which no registry serves for Silverlight:
// only the members that MainPage.CreateImageAsJpeg calls.
namespace FluxJpeg.Core
{
    public enum ColorSpace
    {
        RGB
    }

    public class ColorModel
    {
        public ColorSpace colorspace { get; set; }
    }

    public class Image
    {
        // Red, green and blue planes, each indexed [x, y].
        internal byte[][,] planes;
        internal int width;
        internal int height;

        public Image(ColorModel model, byte[][,] planes)
        {
            this.planes = planes;
            width = planes[0].GetLength(0);
            height = planes[0].GetLength(1);
        }
    }
}

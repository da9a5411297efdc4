/*
 * Adds an IsNew flag, a URL and raw byte data to an image view.
 */
using Xamarin.Forms;

namespace AlveNex.Views
{
    public class ExtendedImage : Image
    {
        public bool IsNew { get; set; }
        public string Url { get; set; }
        public byte[] Data { get; set; }
    }
}

using System.Drawing;

namespace EvlaRio.Outlook
{
    /// <summary>Die Bilder des Programms.</summary>
    static class Icons
    {
        /// <summary>Das Übernahme-Symbol – vorerst ein leerer Platzhalter.</summary>
        public static Image Sync(int size) => new Bitmap(size, size);
    }
}

using System.Drawing;

namespace PelraNix.Properties
{
    /// <summary>
    /// The status icons of the check lists. The artwork is not part of the sources, so each is a
    /// blank placeholder: a flat square in the colour of its state.
    /// </summary>
    internal static class Resources
    {
        private static Bitmap _loading, _pending, _done, _error;

        internal static Bitmap loading { get { return _loading ?? (_loading = Square(Color.Gold)); } }
        internal static Bitmap pending { get { return _pending ?? (_pending = Square(Color.LightGray)); } }
        internal static Bitmap done { get { return _done ?? (_done = Square(Color.ForestGreen)); } }
        internal static Bitmap error { get { return _error ?? (_error = Square(Color.Firebrick)); } }

        private static Bitmap Square(Color color)
        {
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
            }
            return bitmap;
        }
    }
}

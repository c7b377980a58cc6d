/*
 * Holds the light foreground colour the client form uses for its text.
 */
using System.Drawing;

namespace RemoteDaktilo
{
    internal static class Brand
    {
        internal static readonly Color Text = Color.FromArgb(236, 244, 239);
    }
}

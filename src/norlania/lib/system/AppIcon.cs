/*
 * Returns the icon that Windows associates with the given file, such as an executable's own icon.
 */
using System.Drawing;

namespace norlania.lib.system
{
    public class AppIcon
    {
        public static Icon ExtractSmallIconFromLibrary(string file)
        {
            return Icon.ExtractAssociatedIcon(file);
        }
    }
}

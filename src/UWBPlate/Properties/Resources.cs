using System.Drawing;

namespace UWBPlate.Properties
{
    /// <summary>
    /// The DB status icons, read from the .ico files embedded in the exe.
    /// </summary>
    internal static class Resources
    {
        internal static Icon gray => Load("gray");
        internal static Icon green => Load("green");
        internal static Icon red => Load("red");

        private static Icon Load(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("UWBPlate.Resources." + name + ".ico"))
            {
                return new Icon(stream);
            }
        }
    }
}

// Stand-in for AForge.Video.DirectShow (Windows DirectShow device enumeration): not served by NuGet; only the members melvania.sc.video calls.
namespace AForge.Video.DirectShow
{
    public class FilterInfo
    {
        public string Name { get; private set; }

        public string MonikerString { get; private set; }
    }
}

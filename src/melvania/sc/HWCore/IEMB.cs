/*
 * Indexed read and write of one uint EMB word.
 */
namespace melvania.sc.HWCore
{
    public interface IEMB
    {
        uint this[EMB n] { get; set; }
    }
}

/*
 * Any module that exposes EMB words; EmbWrapper reads and writes through it.
 */
namespace melvania.sc.HWCore
{
    public interface ICommunicationModule
    {
        IEMB Emb { get; }
    }
}

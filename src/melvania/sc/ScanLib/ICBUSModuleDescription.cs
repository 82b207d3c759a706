/*
 * Module description that also exposes the processor description holding its stations.
 */
namespace melvania.sc.ScanLib
{
    public interface ICBUSModuleDescription : IModuleDescription
    {
        IProcessorDescr ProcessorDescr { get; }
    }
}

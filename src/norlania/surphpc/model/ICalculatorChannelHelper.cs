/*
 * Declares one operation that creates a channel for a given scanner calculator.
 */
namespace norlania.surphpc.model
{
    using IBsScanApi;

    public interface ICalculatorChannelHelper
    {
        bool CreateCalculatorChannel(IScannerCalculator _calc);
    }
}

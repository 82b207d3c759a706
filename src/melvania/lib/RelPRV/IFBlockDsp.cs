/*
 * A functional block that also exposes its setup table, name to typed value.
 */
using System.Collections.Generic;

namespace melvania.lib.RelPRV
{
    public interface IFBlockDsp : IFBlock
    {
        Dictionary<string, object> GlobalSetup { get; }
    }
}

/*
 * Exposes two read-only trace collections: FTraces and FStdTraces.
 */
namespace CALRAZO
{
    public interface IFCalculator
    {
        ChahoFW.TraceCollection FTraces { get; }

        ChahoFW.TraceCollection FStdTraces { get; }
    }
}

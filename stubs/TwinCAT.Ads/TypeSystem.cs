// Stand-in for the Beckhoff TwinCAT ADS client package: the symbol types and the symbol loader, served
// by the simulated in-process PLC (see SimulatedPlc.cs). Written from the callers in PlcClient.cs /
// PlcService.cs; only the members they use are here.

using TwinCAT.Ads;
using TwinCAT.TypeSystem;

namespace TwinCAT.TypeSystem
{
    public interface IDataType
    {
        string Name { get; }
    }

    public interface ISymbol
    {
        string InstanceName { get; }
        string InstancePath { get; }
        string TypeName { get; }
        IDataType DataType { get; }
    }

    public interface ISymbolLoader
    {
        IReadOnlyList<ISymbol> Symbols { get; }
    }
}

namespace TwinCAT.Ads.TypeSystem
{
    public interface IAdsSymbol : ISymbol
    {
    }

    public static class SymbolLoaderFactory
    {
        /// <summary>Loads the symbols of the connected target as a flat list.</summary>
        public static ISymbolLoader Create(AdsClient connection, SymbolLoaderSettings settings) =>
            new SimulatedSymbolLoader(connection.Target.Variables.ToList<ISymbol>());

        private sealed record SimulatedSymbolLoader(IReadOnlyList<ISymbol> Symbols) : ISymbolLoader;
    }
}

namespace TwinCAT
{
    public enum SymbolsLoadMode
    {
        Flat
    }

    public sealed class SymbolLoaderSettings
    {
        /// <summary>The simulated PLC has no structured symbols, so every mode gives the flat list.</summary>
        public SymbolLoaderSettings(SymbolsLoadMode loadMode)
        {
        }
    }
}

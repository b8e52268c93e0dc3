// Stand-in for the Beckhoff TwinCAT.Ads.Reactive package: value notifications from the simulated
// in-process PLC (see SimulatedPlc.cs). Written from the callers in PlcClient.cs.

using System.Reactive.Linq;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Reactive;

public static class AdsClientExtensions
{
    /// <summary>
    /// Sends the symbol's current value on subscribe, then each change made through any client of
    /// the same target.
    /// </summary>
    public static IObservable<ValueNotification> WhenNotification(
        this AdsClient client, ISymbol symbol, NotificationSettings settings) =>
        Observable.Create<ValueNotification>(observer =>
            client.Target.Find(symbol.InstancePath)
                .Listen((value, timeStamp) => observer.OnNext(new ValueNotification(value, timeStamp))));
}

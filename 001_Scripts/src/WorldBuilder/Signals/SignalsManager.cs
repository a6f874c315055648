using System.Collections.Generic;

namespace WorldBuilder.Signals
{
    /// <summary>
    /// Holds the signals of the loaded location.
    /// </summary>
    public class SignalsManager
    {
        public static SignalsManager Instance { get; } = new SignalsManager();

        public List<SignalBase> Signals { get; private set; } = new List<SignalBase>();

        public void SetSignals(List<SignalBase> signals)
        {
            Signals = signals;
        }
    }
}

// Stand-in for the LethalNetworkAPI networking library. There is one process and no network: a
// variable is kept per identifier, so what the host sets there, a client reads.
using System.Collections.Generic;

namespace LethalNetworkAPI
{
    public class LNetworkVariable<T>
    {
        private static readonly Dictionary<string, LNetworkVariable<T>> variables =
            new Dictionary<string, LNetworkVariable<T>>();

        public T Value { get; set; }

        public static LNetworkVariable<T> Connect(string identifier)
        {
            if (!variables.TryGetValue(identifier, out var variable))
                variables[identifier] = variable = new LNetworkVariable<T>();
            return variable;
        }
    }
}

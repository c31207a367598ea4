// Stand-in for Unity's Animator (stubs/Unity): only the members this project calls; plays are recorded, no clip is sampled.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        // Every Play call: state hash (0 = the current state), layer, normalized time.
        public readonly List<(int stateNameHash, int layer, float normalizedTime)> plays = new List<(int, int, float)>();
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => plays.Add((stateNameHash, layer, normalizedTime));
    }
}

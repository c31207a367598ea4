// Stand-in for Unity's coroutine types (stubs/Unity): only the members this project calls; the player loop steps them.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_Owner;
        internal object m_Wait;
        internal int m_Frame;
        internal double m_Until;
        internal bool m_Done;

        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Runs as a nested routine that yields null while keepWaiting holds.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Seconds;
        double m_Until = -1;

        public WaitForSecondsRealtime(float time) { m_Seconds = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.s_Unscaled + m_Seconds;
                if (Time.s_Unscaled + 1e-6 < m_Until) return true;
                m_Until = -1;
                return false;
            }
        }
    }
}

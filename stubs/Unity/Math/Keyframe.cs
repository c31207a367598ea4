// Stand-in for Unity's Keyframe (stubs/Unity): only the members this project calls; one key of an AnimationCurve.
namespace UnityEngine
{
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }

        public override string ToString() => $"Keyframe({time}, {value}, {inTangent}, {outTangent})";
    }
}

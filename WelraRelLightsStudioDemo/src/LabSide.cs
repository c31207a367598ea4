/*
 * Four compass sides, numbered 0 to 3: East, West, North, South.
 */
namespace WelraRel.LightsStudio.Demo
{
    public enum LabSide
    {
        East = 0,
        West = 1,
        North = 2,
        South = 3,
    }
}

/*
 * Option enums for stands: view orientation and parameter kinds.
 */
namespace WelraRel.LightsStudio.Demo
{
    public enum StandView { Top, Side }

    public enum StandParamKind { Float, Int, Bool, Enum, Color, Button, Readout }
}

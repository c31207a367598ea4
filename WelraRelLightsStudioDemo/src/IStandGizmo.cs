namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Draws its own helper picture over the view (with ShowroomGizmos).
    /// </summary>
    public interface IStandGizmo
    {
        /// <summary>
        /// Should only draw; both implementations here read state and never change it.
        /// </summary>
        void DrawGizmo();
    }
}

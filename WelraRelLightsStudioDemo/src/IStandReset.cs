namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Something that can be put back where it started. A stand that spawns
    /// copies, or paints tiles over, implements this.
    /// </summary>
    public interface IStandReset
    {
        /// <summary>
        /// Must be repeatable: both implementations give the same result when called twice.
        /// </summary>
        void ResetStand();
    }
}

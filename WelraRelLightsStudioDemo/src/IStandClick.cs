using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Something that acts when the pointer clicks it: paint a tile, cast a
    /// ray. Given the world point and the button, it answers whether it took
    /// the click.
    /// </summary>
    public interface IStandClick
    {
        /// <summary>
        /// True means the click was taken; false means it fell outside what this handles.
        /// </summary>
        bool OnStandClick(Vector2 world, int button);
    }
}

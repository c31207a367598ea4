using System;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// A Volume parameter holding a <see cref="StudioView"/>, for the Look's View.
	/// </summary>
	[Serializable]
	public sealed class StudioViewParameter : VolumeParameter<StudioView>
	{
		/// <summary>
		/// A View parameter starting at value, overridden or not.
		/// </summary>
		public StudioViewParameter(StudioView value, bool overrideState = false) : base(value, overrideState)
		{
		}
	}
}

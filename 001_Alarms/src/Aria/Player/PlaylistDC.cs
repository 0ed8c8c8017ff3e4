/*
 * Describes a playlist as a fade time and a list of timed track references by file id, with no
 * volume per track.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Aria.Player
{
	/// <summary>
	/// A serializable type to represent the data structure of a
	/// playlist - an object instance.
	/// </summary> 
	[DataContract]
	public class PlaylistDC
	{
		[DataMember]
		public int m_fadeTime;

		[DataMember]
		public List<PlaylistTrackDC> m_tracks;

	}
}

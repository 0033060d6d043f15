/*
 * Serializable application record whose constructor sets only Index; Name and Date start null.
 */
using System;

namespace ZALVERO.Objects
{
	[Serializable]
	public class Application
	{
		public long Index;
		public string Name;
		public string Date;

		public Application(long Index) {
			this.Index = Index;
		}
	}
}

/*
 * Serializable record of one service's settings and state, with every string defaulting to empty
 * and every flag to false, so no field starts null.
 */
using System;

namespace ZALVERO.Objects
{
	[Serializable]
	public class Service
	{
		public string	Name = "";
		public bool		Started = false;
		public string	ServiceType = "";
		public string	StartMode = "";
		public string	Description = "";
		public bool		Interactive = false;
		public string	PathName = "";
		public string	StartName = "";
		public string	State = "";
		public string	Status = "";

		public Service() {}
	}
}

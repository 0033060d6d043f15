/*
 * Declares routing protocol and route type codes, each numbered explicitly from 1, so raw integer
 * codes cast directly.
 */
namespace ZALVERO.Objects
{
	/// <summary>Protocolo de Ruteo</summary>
	public enum RouteProtocolEnum
	{
		Other=1,
		Local=2,
		Mgmt=3,
		ICMP=4,
		EGP=5,
		GGP=6,
		HELLO=7,
		RIP=8,
		IS_IS=9,
		ES_IS=10,
		Cisco_IGRP=11,
		BBNSPFIGP=12,
		OSPF=13,
		BGP=14
	}

	/// <summary>Tipo de Ruta</summary>
	public enum RouteTypeEnum
	{
		Other=1,
		Invalid=2,
		Direct=3,
		Indirect=4
	}
}

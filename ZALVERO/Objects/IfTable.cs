/*
 * Declares interface status and type codes, each numbered explicitly from 1, so raw integer codes
 * cast straight to these enums.
 */
namespace ZALVERO.Objects
{
	/// <summary>Status del Nic</summary>
	public enum NICStatusEnum
	{
		/// <summary>
		/// No member is 0, so a default value shows as a bare number.
		/// </summary>
		UP=1,
		DOWN=2,
		TESTING=3
	}

	/// <summary>Tipo del Nic</summary>
	public enum NICTypeEnum
	{
		Other=1,
		Regular1822=2,
		HDH_1822=3,
		DDN_X25=4,
		RFC877_X25=5,
		Ethernet=6,
		ISO88023_CSMACD=7,
		TokenBus=8,
		TokenRing=9,
		ISO88026_MAN=10,
		StarLAN=11,
		Proteon10mbit=12,
		Proteon80mbit=13,
		Hyperchannel=14,
		FDDI=15,
		LAPB=16,
		SDLC=17,
		DS1=18,
		E1=19,
		BasicISDN=20,
		PrimaryISDN=21,
		SerialPPP=22,
		PPP=23,
		Loopback=24,
		EON=25,
		Ethernet3mbit=26,
		NSIP=27,
		SLIP=28,
		Ultra=29,
		DS3=30,
		SIP=31,
		FrameRelay=32
	}
}

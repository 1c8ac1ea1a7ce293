/*
 * Gives each connection kind a fixed int: SyncComm 0, AsyncComm 1, TCPIP 2.
 */
using CommClass;
using Types;


namespace HiLevelIO
{
	public enum TypeOfConnect : int
	{
		TCPIP 			=	2,
		SyncComm		=	0,
		AsyncComm		=	1
	};
}

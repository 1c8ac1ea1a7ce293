/*
 * Wraps a Windows serial port through kernel32 calls on a raw int handle, with blocking byte reads
 * and writes. Initialize checks the port name, speed, parity, byte size, stop bits and timeouts,
 * and turns them into the Win32 codes the DCB expects. Open then creates the handle and applies
 * the read timeout and line settings. Read, GetByte, GetBytes and Write use that handle, and
 * CloseComm releases it. hComm holds INVALID_HANDLE_VALUE whenever no port is open.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace CommClass
{
	/// <summary>
	/// Initialize and Open pass each value unchanged to DCB.BaudRate, so a member's number is the
	/// speed in bits per second.
	/// </summary>
	public enum COMSpeed: int
	{
		s19200 = 19200,
		s24000 = 24000,
		s26400 = 26400,
		s28800 = 28800,
		s31200 = 31200,
		s33600 = 33600
		
	};

	public enum ByteSize: int
	{
		sz8 = 0
	};

	/// <summary>
	/// These numbers are not the Win32 codes; Initialize maps One to 0, OnePointFive to 1 and Two
	/// to 2.
	/// </summary>
	public enum StopBits: int
	{
		One = 1,
		Two = 2,
		OnePointFive = 3
	};

	/// <summary>
	/// Initialize stores Even as 2 and Odd as 1, the Win32 parity codes, while None, Mark and Space
	/// keep 0, 3 and 4.
	/// </summary>
	public enum Parity: int
	{
		None = 0,
		Even = 1,
		Odd = 2,
		Mark = 3,
		Space = 4
	};

	/// <summary>
	/// In Open, Yes sets the DTR and RTS control bits in the DCB flags and, once the state is
	/// applied, clears RTS and raises DTR.
	/// </summary>
	public enum Kiddy: int
	{
		Yes = 0,
		No = 1
	};

	public class TCommClass
    {
		public enum PortName: int
		{
			COM1 = 0,
			COM2 = 1,
			COM3 = 2,
			COM4 = 3,
			COM5 = 4,
			COM6 = 5,
			COM7 = 6,
			COM8 = 7
		};

		/// <summary>
		/// Follows the Win32 DCB field order, with the Win32 bit fields packed into the single
		/// flags word that Open builds by hand.
		/// </summary>
		public struct DCB
		{
			public uint   DCBlength;
			public uint   BaudRate;
			public uint   flags;
			public ushort wReserved;
			public ushort XonLim;
			public ushort XoffLim;
			public byte   ByteSize;
			public byte   Parity;
			public byte   StopBits;
			public byte   XonChar;
			public byte   XoffChar;
			public byte   ErrorChar;
			public byte   EofChar;
			public byte   EvtChar;
			public ushort wReserved1;
		};

		/// <summary>
		/// Uses the same field order as Win32 COMMTIMEOUTS, with values in milliseconds; a zero
		/// write multiplier and constant mean writes have no total timeout.
		/// </summary>
		private struct COMMTIMEOUTS
		{
			public int ReadIntervalTimeout;
			public int ReadTotalTimeoutMultiplier;
			public int ReadTotalTimeoutConstant;
			public int WriteTotalTimeoutMultiplier;
			public int WriteTotalTimeoutConstant;
		};

		private struct OVERLAPPED
		{
			public int Internal;
			public int InternalHigh;
			public int Offset;
			public int OffsetHigh;
			public int hEvent;
		};

		/// <summary>
		/// lpOverlapped is passed as 0 in every ReadFile and WriteFile call, so each read and write
		/// blocks until it completes or its timeout ends.
		/// </summary>
		[DllImport("kernel32.dll")]
		static extern int CreateFile ( string lpFileName,
									   uint dwDesiredAccess,
									   int dwShareMode,
									   int lpSecurityAttributes,
									   int dwCreationDisposition,
									   int dwFlagsAndAttributes,
									   int hTemplateFile );
  
		[DllImport("kernel32.dll")]
		static extern bool GetCommState( int hFile, ref DCB lpDCB );
		[DllImport("kernel32.dll")]
		static extern bool BuildCommDCB( string lpDef, ref DCB lpDCB );
		[DllImport("kernel32.dll")]
		static extern bool SetCommState( int hFile, ref DCB lpDCB );
		[DllImport("kernel32.dll")]
		static extern bool GetCommTimeouts( int hFile,
											ref COMMTIMEOUTS lpCommTimeouts );
		[DllImport("kernel32.dll")]
		static extern bool SetCommTimeouts( int hFile,
											ref COMMTIMEOUTS lpCommTimeouts );
		[DllImport("kernel32.dll")]
		static extern bool ReadFile( int hFile,
									 byte[] lpBuffer,
									 int nNumberOfBytesToRead,
									 ref int lpNumberOfBytesRead,
									 int lpOverlapped );
		[DllImport("kernel32.dll")]
		static extern bool WriteFile( int hFile,
									  byte[] lpBuffer,
									  int nNumberOfBytesToWrite,
									  ref int lpNumberOfBytesWritten,
									  int lpOverlapped );
		[DllImport("kernel32.dll")]
		static extern bool CloseHandle( int hObject );
		[DllImport("kernel32.dll")]
		static extern uint GetLastError();

			// очистка входных/выходных буферов СОМ
		const ushort PURGE_TXCLEAR = 0x0004;
		const ushort PURGE_RXCLEAR = 0x0008;
		[DllImport("kernel32.dll") ]
		internal static extern bool PurgeComm(int hFile, 
											  ushort dwFlags);
			// дополнительный access к СОМ
		[DllImport("kernel32.dll")]
		internal static extern bool FlushFileBuffers(int hFile);
			// управление флагами СОМ DTR, RTS
		const ushort DTR_CONTROL_DISABLE = 0;
		const ushort DTR_CONTROL_ENABLE = 1;
		const ushort RTS_CONTROL_ENABLE = 1;
		const ushort RTS_CONTROL_DISABLE = 0;
		const ushort SETDTR = 5;
		const ushort CLRRTS = 4;
		[DllImport("kernel32.dll")]
		internal static extern bool EscapeCommFunction( int hFile, 
														ushort dwFunc );

		const uint GENERIC_READ = 0x80000000;
		const uint GENERIC_WRITE = 0x40000000;
		const int OPEN_EXISTING = 3;
		const int INVALID_HANDLE_VALUE= -1;

  
		/// <summary>
		/// Read, GetByte and Write refuse to run while this holds INVALID_HANDLE_VALUE, and
		/// CloseComm sets it back to that value.
		/// </summary>
		int hComm = INVALID_HANDLE_VALUE;

		/// <summary>
		/// Initialize sets this to a value from 1 to 8, and Open appends it to "COM", so 3 gives
		/// "COM3".
		/// </summary>
		public int portNum;
		public bool Opened = false;
		public int baudRate;
		public byte byteSize;
		public byte parity;
		public byte stopBits;
		
		public int readTimeout;
		public int writeTimeout;
  
		/// <summary>
		/// Only the total write constant changes; every other timeout is read back from the port,
		/// which must already be open.
		/// </summary>
		public void ChangeCommWRTimeOuts (int wrTimeOut_)
		{
				COMMTIMEOUTS timeouts = new COMMTIMEOUTS();
				GetCommTimeouts (	hComm,
									ref timeouts );
					
				timeouts.WriteTotalTimeoutConstant = wrTimeOut_;
				SetCommTimeouts (	hComm,
									ref timeouts );
		}


		/// <summary>
		/// Both multipliers are forced to zero, so the limits are fixed totals that do not grow
		/// with the byte count; rIntervalTimeOut_ caps the gap between two arriving bytes.
		/// </summary>
		public void ChangeCommTimeOuts(int rTotalConstant_,
										int rIntervalTimeOut_,
										int wrTimeOut_)
		{
				COMMTIMEOUTS timeouts = new COMMTIMEOUTS();
				GetCommTimeouts (	hComm,
									ref timeouts );
					
				timeouts.ReadTotalTimeoutConstant = rTotalConstant_;
				timeouts.ReadTotalTimeoutMultiplier = 0;
				timeouts.ReadIntervalTimeout = rIntervalTimeOut_;

				timeouts.WriteTotalTimeoutMultiplier = 0;
				timeouts.WriteTotalTimeoutConstant = wrTimeOut_;
			
				SetCommTimeouts (	hComm,
									ref timeouts );
		}

  
  
		/// <summary>
		/// Initialize must run first, because the port number, speed and line settings all come
		/// from fields it fills.
		/// </summary>
		public void Open(Kiddy kiddy)
		{
				DCB dcb = new DCB();
				COMMTIMEOUTS ctoSpecial = new COMMTIMEOUTS();

				
				hComm = CreateFile ("COM" + portNum, GENERIC_READ | GENERIC_WRITE, 0, 0, 
						OPEN_EXISTING, 0, 0 );


				if ( hComm	==	INVALID_HANDLE_VALUE )
					throw new ApplicationException(" : TCommClass->Open - Comm "+
							"Port Can Not Be Opened : ");
						
					GetCommTimeouts (	hComm,
										ref	ctoSpecial );
					// Reads wait at most readTimeout in total, the interval timeout is kept from
					// the port's current settings, and writes get no total limit.
					ctoSpecial.ReadTotalTimeoutConstant = readTimeout;
					ctoSpecial.ReadTotalTimeoutMultiplier = 0;
					ctoSpecial.WriteTotalTimeoutMultiplier = 0;
					ctoSpecial.WriteTotalTimeoutConstant = 0;

					SetCommTimeouts (	hComm,
										ref ctoSpecial );
  
					GetCommState (	hComm,
									ref	dcb );
  

					dcb.DCBlength = (uint)Marshal.SizeOf(dcb);
					dcb.BaudRate = (uint)baudRate;
					// Clearing the word drops every bit GetCommState returned, so only the bits
					// set below take effect.
					dcb.flags = 0;
					if (kiddy == Kiddy.Yes)
					{
							// In the Win32 DCB bit layout, 0x10 puts fDtrControl and 0x1000 puts
							// fRtsControl in enable mode.
							dcb.flags |= 0x00000010;
							dcb.flags |= 0x00001000;
					}

					// Bit 0 is fBinary; bit 1, fParity, turns on parity checking for any parity
					// other than none.
					dcb.flags |= 1;
					if (parity != 0)
						dcb.flags |= 2;

					dcb.Parity   = parity;

					dcb.ByteSize = byteSize;
					dcb.StopBits = stopBits;
					
					// A refused state closes the handle again, so the port is not left locked.
					if ( SetCommState ( hComm, ref dcb ) == false )
					{
						CloseHandle ( hComm );
						hComm = INVALID_HANDLE_VALUE;
						throw new ApplicationException(" : TCommClass->Open - Comm"+
								" Port Can Not Be Opened : ");
					}


					if (kiddy == Kiddy.Yes)
					{
						EscapeCommFunction (	hComm,
												CLRRTS );
						EscapeCommFunction (	hComm,
												SETDTR );
					}
				Opened = true;
		}

		public void CloseComm()
		{
				if (hComm != INVALID_HANDLE_VALUE)
				{
						try
						{
							CloseHandle ( hComm );
							hComm = INVALID_HANDLE_VALUE;
							Opened = false;
						}
						catch (Exception e)
						{
								throw new Exception 
								(" : TCommClass.CloseComm exception - " +
								e.Message + " : ");
						}
				}
		}

		public byte[] Read()
		{
				// A single call returns at most 2048 bytes. The result has exactly as many bytes
				// as arrived, so it is empty when the read timed out with nothing received; a
				// failed read throws.
				byte[] lpBuf = new 	Byte[2048];
				byte[] retBuf;
				int nReadBytes=0;
				// ReadFile waits only as long as the timeouts set by Open or ChangeCommTimeOuts
				// allow, so it may return fewer than 2048 bytes.
				if (hComm != INVALID_HANDLE_VALUE)
				{
						{
							if (!ReadFile(	hComm, 
										lpBuf, 
										2048, 
										ref	nReadBytes, 
										0))
								throw new ApplicationException(" : TCommClass.Read - Comm "+
										"Port Read Failed : ");
						}
				}
				else
					throw new ApplicationException(" : TCommClass.Read - Comm "+
							"Port Not Open : ");

				retBuf = new byte [nReadBytes];
				Array.Copy (lpBuf,
							retBuf,
							nReadBytes);
				return retBuf;
		}
  
		/// <summary>
		/// Reads one byte per try, with up to delay_ tries and a 1 ms pause after each empty read;
		/// each try may also wait out the read timeout. With delay_ 3 and no data, three reads and
		/// three pauses pass before the time-out exception, and a delay_ of 0 or less still gives
		/// one try.
		/// </summary>
		public byte GetByte(int delay_)
		{
				byte[] lpBuf 		=	new Byte[1];
				int nLoopStep  =	0,
						nReadBytes	=	0;
				if (hComm != INVALID_HANDLE_VALUE)
				{
						do
						{
								if (!ReadFile(	hComm, 
											lpBuf, 
											1, 
											ref	nReadBytes, 
											0))
										throw new Exception(" : GetByte(int) - read failed : ");
								if (nReadBytes == 1)
										return lpBuf[0];
								else
										Thread.Sleep (1);
								++nLoopStep;
						}
						while (nLoopStep < delay_);
						throw new Exception(" : GetByte(int) - time out : ");
				}
				else
					throw new Exception(" : GtByte(int) - INVALID_HANDLE_VALUE : ");
		}

		/// <summary>
		/// Each byte gets its own delay_ budget, and any failure discards the bytes already read
		/// and rethrows with the inner message.
		/// </summary>
		public Types.TByteList GetBytes(int bytesNum_, int delay_)
		{
				Types.TByteList inByteList = new Types.TByteList();
				
				try
				{
						for (int c=0; c<bytesNum_; c++)
						{
							inByteList.Add (GetByte(delay_));
						}
				}
				catch (Exception e)
				{
						throw new Exception(" : GetBytes(int, int) catch exception : " +
								e.Message + " : ");
				}
				return inByteList;
				
		}
		
		public void Write( byte[] WriteBytes)
		{
				int q=0;
				
				if(hComm != INVALID_HANDLE_VALUE)
				{
						// A failed or timed-out write that sent fewer bytes throws.
						if (!WriteFile(	hComm,
									WriteBytes,
									WriteBytes.Length,
									ref q,
									0 ) || q != WriteBytes.Length)
								throw new Exception(" : TCommPort.Write message : "+
										"not all bytes were sent : ");
				}
				else
						throw new Exception(" : TCommPort.Write message : "+
								"COM port not open : ");
		}

		/// <summary>
		/// Discards pending transmit and receive data, and unlike Read and Write it does not check
		/// for an open port.
		/// </summary>
		public void	Purge()
		{
				PurgeComm(hComm, PURGE_TXCLEAR|PURGE_RXCLEAR);				
		}

		public void	Flush()
		{
				FlushFileBuffers (hComm);
		}

		/// <summary>
		/// Only validates and stores values; nothing reaches the port until Open. A bad value
		/// throws, but fields set by earlier steps stay changed.
		/// </summary>
		public void Initialize (string	portName,
								COMSpeed	baudRate_,
								Parity		parity_, 
								ByteSize	byteSize_, 
								StopBits	stopBits_, 
								int			rTimeOut_, 
								int			wTimeOut_ )
        {
			// Only the exact upper-case names COM1 to COM8 are accepted, so "com1" or "COM9"
			// throws.
			switch (portName)
			{
				case ("COM1"):
				portNum = 1;
					break;
				case ("COM2"):
				portNum = 2;
					break;
				case ("COM3"):
				portNum = 3;
					break;
				case ("COM4"):
				portNum = 4;
					break;
				case ("COM5"):
				portNum = 5;
					break;
				case ("COM6"):
				portNum = 6;
					break;
				case ("COM7"):
				portNum = 7;
					break;
				case ("COM8"):
				portNum = 8;
					break;
				default:
					throw new Exception (" : TCommClass->Initialize - Неправильное"+
							" имя СОМ-порта : ");
			}
			baudRate = (int)baudRate_;

			switch (parity_)
			{
				case Parity.Even:
					parity = 2;
					break;
				case Parity.Mark:
					parity = 3;
					break;
				case Parity.None:
					parity = 0;
					break;
				case Parity.Odd:
					parity = 1;
					break;
				case Parity.Space:
					parity = 4;
					break;
				default:
					throw new Exception (" : TCommClass->Initialize - Четность"+
							" СОМ-порта указана некорректно : ");
				
			}

			switch (byteSize_)
			{
				case ByteSize.sz8:
					byteSize = 8;
					break;
				default:
					throw new Exception (" : TCommClass->Initialize - Размер байта"+
							" для СОМ-порта указан некорректно : ");
			}

			switch (stopBits_)
			{
				case StopBits.One:
					stopBits = 0;
					break;
				case StopBits.OnePointFive:
					stopBits = 1;
					break;
				case StopBits.Two:
					stopBits = 2;
					break;
				default:
					throw new Exception (" : TCommClass->Initialize - Количество"+
							" стоп-битов СОМ-порта указано некорректно : ");
			}

			// Both values must be below 2000, and negative values pass.
			if ((rTimeOut_ < 2000) & (wTimeOut_ < 2000))
			{
				readTimeout = rTimeOut_;
				writeTimeout = wTimeOut_;
			}
			else
				throw new Exception (" : TCommClass.Initialize - Timeout"+
						" СОМ-порта указан некорректно : ");

		}

	}
}

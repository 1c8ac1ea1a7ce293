using System;
using CommClass;
using COMM500;
using Types;

namespace HiLevelIO
{
	/// <summary>
	/// The link to the exchange over TCommClass. A request is code1, code2 and the data's length,
	/// each a little-endian UInt16, then the data bytes. The reply has the same layout, and atsArr
	/// holds its data.
	/// </summary>
	public class CHiLevelIO
	{
		// Both must stay below 2000 ms, which TCommClass.Initialize refuses.
		const int READ_TIMEOUT = 1000;
		const int WRITE_TIMEOUT = 1000;
		// Each reply byte gets one read of up to READ_TIMEOUT, so a silent line ends in
		// GetBytes' time-out exception.
		const int BYTE_ATTEMPTS = 1;

		TCommClass comm = new TCommClass();
		public byte[] atsArr = new byte[0];

		/// <summary>
		/// Returns "" when the port is open, and the error text otherwise.
		/// </summary>
		public string Open(string portName, TypeOfConnect type, COMSpeed speed)
		{
			try
			{
				Connect(comm, portName, speed);
				return "";
			}
			catch (Exception e)
			{
				return e.Message;
			}
		}

		public void Close()
		{
			comm.CloseComm();
		}

		public void ReadTable_500(UInt16 code1, UInt16 code2)
		{
			WriteTable_500(code1, code2, new byte[0]);
		}

		/// <summary>
		/// Sends one request and reads its reply into atsArr. A reply that is an error, or that
		/// answers another code, throws.
		/// </summary>
		public void WriteTable_500(UInt16 code1, UInt16 code2, byte[] data)
		{
			byte[] frame = new byte[6 + data.Length];
			PutUInt16(frame, 0, code1);
			PutUInt16(frame, 2, code2);
			PutUInt16(frame, 4, (UInt16)data.Length);
			Array.Copy(data, 0, frame, 6, data.Length);

			comm.Purge();
			comm.Write(frame);
			comm.Flush();

			byte[] head = comm.GetBytes(6, BYTE_ATTEMPTS).ToArray();
			UInt16 replyCode1 = (UInt16)(head[0] | head[1] << 8);
			atsArr = comm.GetBytes(head[4] | head[5] << 8, BYTE_ATTEMPTS).ToArray();

			if (replyCode1 == TCOMM500.ERROR_RECEPIENT)
				throw new Exception(" : CHiLevelIO - АТС не принимает запрос " + code1 + " : ");
			if (replyCode1 != code1)
				throw new Exception(" : CHiLevelIO - на запрос " + code1 + " получен ответ " +
						replyCode1 + " : ");
		}

		/// <summary>
		/// The ports from COM1 to COM8 that can be opened now. Each is closed again at once.
		/// </summary>
		public TStringList GetCOMPortList()
		{
			TStringList ports = new TStringList();
			for (int i = 1; i < 9; i++)
			{
				TCommClass port = new TCommClass();
				try
				{
					Connect(port, "COM" + i, COMSpeed.s19200);
					ports.Add("COM" + i);
				}
				catch (Exception)
				{
				}
				port.CloseComm();
			}
			return ports;
		}

		static void Connect(TCommClass port, string portName, COMSpeed speed)
		{
			port.Initialize(portName, speed, Parity.None, ByteSize.sz8, StopBits.One,
					READ_TIMEOUT, WRITE_TIMEOUT);
			port.Open(Kiddy.Yes);
		}

		static void PutUInt16(byte[] arr, int pos, UInt16 value)
		{
			arr[pos] = (byte)value;
			arr[pos + 1] = (byte)(value >> 8);
		}
	}
}

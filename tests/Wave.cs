using System;
using System.IO;

namespace Tests
{
	/// <summary>
	/// Writes the WAVE files that the tests open, and reads back the ones the program saves.
	/// </summary>
	static class Wave
	{
		/// <summary>
		/// A 440 Hz tone of the given length: 16-bit PCM, mono, 8 kHz unless told otherwise.
		/// </summary>
		public static short[] Tone(double seconds, int amplitude = 3000)
		{
			short[] s = new short[(int)(seconds * 8000)];
			for (int i = 0; i < s.Length; i++)
				s[i] = (short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 8000));
			return s;
		}

		public static string Write(string path, short[] samples, string riff = "RIFF", ushort format = 1,
				uint rate = 8000, ushort bits = 16)
		{
			using (BinaryWriter w = new BinaryWriter(File.Create(path)))
			{
				w.Write(riff.ToCharArray());
				w.Write((uint)(36 + samples.Length * 2));
				w.Write("WAVEfmt ".ToCharArray());
				w.Write(16u);
				w.Write(format);
				w.Write((ushort)1);
				w.Write(rate);
				w.Write(rate * 2);
				w.Write((ushort)2);
				w.Write(bits);
				w.Write("data".ToCharArray());
				w.Write((uint)(samples.Length * 2));
				foreach (short s in samples)
					w.Write(s);
			}
			return Path.GetFullPath(path);
		}

		/// <summary>
		/// The header fields of a saved file: RIFF size, fmt size, format, channels, rate,
		/// bytes a second, block align, bits, and the data chunk's size; data holds its bytes.
		/// </summary>
		public static uint[] ReadHeader(string path, out byte[] data)
		{
			using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
			{
				if (new string(r.ReadChars(4)) != "RIFF")
					throw new InvalidDataException("not RIFF");
				uint riffLen = r.ReadUInt32();
				if (new string(r.ReadChars(8)) != "WAVEfmt ")
					throw new InvalidDataException("not WAVE");
				uint fmtLen = r.ReadUInt32();
				uint[] h = { riffLen, fmtLen, r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt32(), r.ReadUInt32(),
						r.ReadUInt16(), r.ReadUInt16(), 0 };
				r.BaseStream.Seek(20 + fmtLen, SeekOrigin.Begin);
				string id = new string(r.ReadChars(4));
				if (id == "fact")
				{
					r.ReadBytes((int)r.ReadUInt32());
					id = new string(r.ReadChars(4));
				}
				if (id != "data")
					throw new InvalidDataException("no data chunk");
				h[8] = r.ReadUInt32();
				data = r.ReadBytes((int)h[8]);
				if (r.BaseStream.Position != r.BaseStream.Length || riffLen != r.BaseStream.Length - 8)
					throw new InvalidDataException("sizes do not add up");
				return h;
			}
		}
	}
}
